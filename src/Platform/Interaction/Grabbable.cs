using UnityEngine;

namespace Platform.Interaction
{
    /// <summary>
    /// A loose object an <see cref="Interactor"/> can lift, carry, drop and throw. Light
    /// objects are carried; heavier ones stay free bodies that can only be pushed (the
    /// character motor's push does that side).
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Grabbable : MonoBehaviour
    {
        [Tooltip("Heaviest mass (kg) that can be lifted. Anything heavier can only be pushed.")]
        [SerializeField] float maxCarryMass = 20f;
        [Tooltip("How quickly a carried object catches up with the hand. Higher is snappier.")]
        [SerializeField] float followSharpness = 14f;

        Rigidbody body;
        Interactor holder;
        /// <summary>
        /// Remembered so that an object authored as kinematic (a prop fixed in place until picked
        /// up) is put back the way it was, rather than always turned into a falling body.
        /// </summary>
        bool wasKinematic;

        /// <summary>The physical body this object carries and throws with.</summary>
        public Rigidbody Body => body != null ? body : (body = GetComponent<Rigidbody>());

        /// <summary>Light enough to lift: its mass is at most the carry limit.</summary>
        public bool CanBeCarried => Body != null && Body.mass <= maxCarryMass;

        /// <summary>True from BeginCarry until EndCarry. The Interactor drops its hold when this goes false.</summary>
        public bool IsCarried => holder != null;

        /// <summary>
        /// Taken into a hand: the body turns kinematic so gravity and collisions no longer move it,
        /// and from now on it follows the interactor's hold point.
        /// </summary>
        public void BeginCarry(Interactor by)
        {
            holder = by;
            wasKinematic = Body.isKinematic;
            Body.isKinematic = true;
        }

        /// <summary>Let go: back to a free body at rest, so a drop falls straight down and a throw
        /// starts from the throw's own velocity alone.</summary>
        public void EndCarry()
        {
            if (holder == null) return;
            holder = null;
            Body.isKinematic = wasKinematic;
            if (!wasKinematic) Body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// After every Update, so the object follows where the hand ended up this frame (the motor
        /// moves and turns the body in Update) instead of trailing one frame behind.
        /// </summary>
        void LateUpdate()
        {
            if (holder == null) return;
            // A holder that went away lets go, so nothing floats in mid-air with no hand.
            if (!holder.isActiveAndEnabled)
            {
                EndCarry();
                return;
            }
            // Exponential smoothing: the object closes the same fraction of the gap every second
            // whatever the frame rate, which reads as a hand with a little weight in it.
            float t = 1f - Mathf.Exp(-followSharpness * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, holder.HoldPoint, t);
        }

        /// <summary>A disabled object cannot stay in a hand; it falls free again.</summary>
        void OnDisable() => EndCarry();
    }
}
