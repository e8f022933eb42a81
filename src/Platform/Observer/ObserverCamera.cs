using Platform.Agents;
using Platform.Characters;
using Platform.World;
using UnityEngine;

namespace Platform.Observer
{
    /// <summary>
    /// The human's view, on the main camera. It follows the agent's body from behind and above;
    /// during a creator takeover it moves into the body's head, so the creator sees exactly what
    /// the hands can reach.
    /// </summary>
    public class ObserverCamera : MonoBehaviour
    {
        [Tooltip("The body to follow. Left empty, the main agent's body is looked up by its id.")]
        [SerializeField] Transform target;

        [Header("Observing")]
        [SerializeField] float distance = 6f;
        [SerializeField] float height = 3f;
        [Tooltip("Height above the body's feet the camera looks at.")]
        [SerializeField] float lookHeight = 1.4f;
        [Tooltip("Seconds the follow takes to catch up. Higher is lazier.")]
        [SerializeField] float followTime = 0.35f;

        [Header("Takeover")]
        [Tooltip("Eye height used when the body has no head transform.")]
        [SerializeField] float eyeHeight = 1.6f;
        [Tooltip("How far in front of the head the view sits, so the figure's own head is not in the way.")]
        [SerializeField] float eyeForwardOffset = 0.15f;

        CharacterMotor motor;
        bool takeover;
        /// <summary>False until the first follow, which places the camera at once instead of
        /// flying in from wherever the scene put it.</summary>
        bool placed;
        Vector3 velocity;

        /// <summary>True: look out of the body's head. False: observe it from behind again.</summary>
        public void SetTakeover(bool on)
        {
            takeover = on;
            velocity = Vector3.zero;
            if (on) FollowHead(Target());
        }

        /// <summary>
        /// After every Update, so the view uses the body's final pose for this frame and never
        /// jitters one frame behind the motor.
        /// </summary>
        void LateUpdate()
        {
            var body = Target();
            if (body == null) return;
            if (takeover) FollowHead(body);
            else Observe(body);
        }

        /// <summary>
        /// The body, found lazily: the world may build the agent after the camera exists, and a
        /// rebuilt agent is picked up again once the old one is gone.
        /// </summary>
        Transform Target()
        {
            if (target == null && WorldEntity.TryGet(MainAgent.Id, out var entity))
            {
                target = entity.transform;
                motor = null;
            }
            if (target != null && motor == null) motor = target.GetComponent<CharacterMotor>();
            return target;
        }

        void Observe(Transform body)
        {
            // Behind the body along its level facing, so looking up or down never swings the
            // follow position.
            Vector3 back = Vector3.ProjectOnPlane(body.forward, Vector3.up);
            back = back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.forward;
            Vector3 wanted = body.position - back * distance + Vector3.up * height;

            if (!placed)
            {
                transform.position = wanted;
                placed = true;
            }
            else
            {
                transform.position = Vector3.SmoothDamp(transform.position, wanted, ref velocity, followTime);
            }

            Vector3 look = body.position + Vector3.up * lookHeight - transform.position;
            if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look);
        }

        void FollowHead(Transform body)
        {
            if (body == null) return;
            Transform head = motor != null ? motor.Head : null;
            // Without a separate head the motor uses the body itself, whose origin is at the
            // feet, so the eye is raised by hand.
            if (head == null || head == body)
            {
                transform.position = body.position + Vector3.up * eyeHeight + body.forward * eyeForwardOffset;
                transform.rotation = body.rotation;
            }
            else
            {
                transform.position = head.position + head.forward * eyeForwardOffset;
                transform.rotation = head.rotation;
            }
            // Leaving the head later starts the follow from here, smoothly.
            placed = true;
        }
    }
}
