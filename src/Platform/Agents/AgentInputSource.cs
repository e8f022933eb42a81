using Platform.Characters;
using UnityEngine;

namespace Platform.Agents
{
    /// <summary>
    /// Character input driven by an agent instead of a player, through the same interface keyboard
    /// input uses: the motor reads move, sprint, jump and look wishes from here.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(CharacterMotor))]
    public class AgentInputSource : MonoBehaviour, ICharacterInput
    {
        [Tooltip("Maximum turn speed in degrees per second.")]
        [SerializeField] private float turnSpeed = 240f;

        private CharacterMotor motor;
        private Vector3? lookTarget;
        /// <summary>
        /// -1 never equals a frame count, so no jump registers before the first Jump call.
        /// </summary>
        private int jumpFrame = -1;
        private float jumpHeldUntil;

        public Vector2 Move { get; set; }
        public bool Sprint { get; set; }
        public Vector2 LookDelta { get; private set; }
        /// <summary>
        /// True for exactly the frame Jump was called in, so one call gives one press.
        /// </summary>
        public bool JumpPressed => jumpFrame == Time.frameCount;
        public bool JumpHeld => Time.time < jumpHeldUntil;

        private void Awake() => motor = GetComponent<CharacterMotor>();

        /// <summary>Turn the camera towards a world position over the following frames.</summary>
        public void LookAtPoint(Vector3 worldPoint) => lookTarget = worldPoint;
        public void ClearLook() => lookTarget = null;

        /// <summary>A jump press; holds the jump button for holdSeconds.</summary>
        public void Jump(float holdSeconds = 0.35f)
        {
            jumpFrame = Time.frameCount;
            jumpHeldUntil = Time.time + holdSeconds;
        }

        /// <summary>Clear wishes that might otherwise linger after a script finishes.</summary>
        public void ReleaseAll()
        {
            Move = Vector2.zero;
            Sprint = false;
            lookTarget = null;
            // Ends any held jump at once; a press already made in this frame still counts for that
            // frame.
            jumpHeldUntil = 0f;
        }

        /// <summary>Signed yaw and pitch (degrees) from the current view direction to a world point.</summary>
        public Vector2 AngleTo(Vector3 worldPoint)
        {
            Vector3 to = worldPoint - motor.Head.position;
            float wantedYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float wantedPitch = Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Pitch is negated before subtracting, so a positive result means the point is above
            // the current view.
            return new Vector2(Mathf.DeltaAngle(motor.Yaw, wantedYaw), wantedPitch - -motor.Pitch);
        }

        public bool IsFacing(Vector3 worldPoint, float toleranceDegrees)
        {
            Vector2 off = AngleTo(worldPoint);
            return Mathf.Abs(off.x) <= toleranceDegrees && Mathf.Abs(off.y) <= toleranceDegrees;
        }

        private void Update()
        {
            if (!lookTarget.HasValue) { LookDelta = Vector2.zero; return; }

            Vector2 off = AngleTo(lookTarget.Value);
            float step = turnSpeed * Time.deltaTime;
            // Each axis is clamped separately to turnSpeed times deltaTime; at 240 deg/s and 60
            // fps that is 4 degrees per frame, so large turns spread over frames.
            LookDelta = new Vector2(Mathf.Clamp(off.x, -step, step), Mathf.Clamp(off.y, -step, step));
        }
    }
}
