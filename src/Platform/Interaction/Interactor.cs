using Platform.World;
using UnityEngine;

namespace Platform.Interaction
{
    /// <summary>
    /// Interaction origin shared by the player and humanoid NPCs: sight-cast
    /// focus detection, use, and one-at-a-time carrying with hand-like smoothing.
    ///
    /// The cast is a sphere, not a ray, so loose objects need no collider
    /// tuned to the millimetre; the motor's built-in push (CharacterMotor
    /// .pushPower) handles the "walking into things" side.
    /// </summary>
    public class Interactor : MonoBehaviour
    {
        /// <summary>
        /// Defaults to this object's own transform in Awake, so every cast and HoldPoint works even
        /// when left unassigned.
        /// </summary>
        [Tooltip("Where the character looks from. For the player this is the camera.")]
        [SerializeField] Transform eye;
        [SerializeField] float reach = 3f;
        [Tooltip("Radius of the focus sphere cast. A little forgiveness makes small objects easier to target.")]
        [SerializeField] float aimRadius = 0.08f;
        [SerializeField] LayerMask interactMask = ~0;

        [Header("Carrying")]
        [SerializeField] float holdDistance = 2f;
        [SerializeField] float throwImpulse = 10f;

        /// <summary>
        /// At most one object at a time; cleared in Update if the object ends its carry by some
        /// other path.
        /// </summary>
        Grabbable carried;

        public Transform Eye => eye;
        public float Reach => reach;
        public Grabbable Carried => carried;

        /// <summary>What would be used right now (prompt + input target).</summary>
        public IInteractable FocusedInteractable { get; private set; }

        public Grabbable FocusedGrabbable { get; private set; }

        /// <summary>World point carried objects float at.</summary>
        public Vector3 HoldPoint => eye.position + eye.forward * holdDistance;

        /// <summary>
        /// Looked up on every call, so a WorldEntity added or removed at runtime is reflected in
        /// the logged name.
        /// </summary>
        string ActorName
        {
            get
            {
                var entity = GetComponent<WorldEntity>();
                return entity != null ? entity.DisplayName : name;
            }
        }

        void Awake()
        {
            if (eye == null)
            {
                eye = transform;
            }
        }

        void Update()
        {
            // A destroyed object compares equal to null through Unity's overloaded operator, so
            // the first test covers destruction as well as never having held anything.
            if (carried != null && (!carried.isActiveAndEnabled || !carried.IsCarried))
            {
                carried = null; // dropped elsewhere (dismember, etc.)
            }
            UpdateFocus();
        }

        void UpdateFocus()
        {
            // Cleared on every frame before any early return, so a stale target from the last
            // frame can never be used or prompted.
            FocusedInteractable = null;
            FocusedGrabbable = null;

            if (carried != null)
            {
                return; // one hand, one job; focus screen left for the carry prompt
            }

            var ray = new Ray(eye.position, eye.forward);
            // Triggers are included so trigger-only switches can be focused; the first hit wins,
            // so anything solid in front blocks whatever is behind it.
            if (!Physics.SphereCast(ray, aimRadius, out var hit, reach, interactMask,
                                    QueryTriggerInteraction.Collide))
            {
                return;
            }

            // Searches parents, so a switch whose collider sits on a child object is still found.
            FocusedInteractable = hit.collider.GetComponentInParent<IInteractable>();
            // Only the rigidbody's own object is checked, so a Grabbable on a collider without a
            // rigidbody is never focused.
            FocusedGrabbable = hit.collider.attachedRigidbody != null
                ? hit.collider.attachedRigidbody.GetComponent<Grabbable>()
                : null;
        }

        /// <summary>Drop whatever is carried, else use the focused thing (E).</summary>
        public void UseFocused()
        {
            // The order is drop, then use, then pick up, so one key does all three without
            // conflict; a use that is refused falls through to the pick up, as the prompt does.
            if (carried != null)
            {
                Drop();
            }
            else if (FocusedInteractable != null && FocusedInteractable.CanInteract(this))
            {
                TryInteract(FocusedInteractable, out _);
            }
            else if (FocusedGrabbable != null)
            {
                TryPickUp(FocusedGrabbable, out _);
            }
        }

        /// <summary>
        /// Measures to the nearest point of the entity, so large objects count as in reach by their
        /// edge rather than their centre; the 0.25 m slack keeps anything the focus cast reaches at
        /// its limit accepted.
        /// </summary>
        public bool InReach(Component target)
        {
            var entity = target.GetComponentInParent<WorldEntity>();
            Vector3 point = entity != null ? entity.ClosestPoint(eye.position) : target.transform.position;
            return Vector3.Distance(eye.position, point) <= reach + 0.25f;
        }

        public bool TryInteract(IInteractable target, out string reason)
        {
            // Assumes every IInteractable is a Component; anything else throws here.
            var c = (Component)target;
            if (!InReach(c))
            {
                reason = "out of reach";
                return false;
            }
            if (!target.CanInteract(this))
            {
                reason = "cannot be used right now";
                return false;
            }
            // Read before Interact, because a toggle's prompt changes on use; a light that is on
            // logs "turn off", not "turn on".
            var verb = target.Prompt;
            target.Interact(this);
            Record($"used {NameOf(c)} ({verb.ToLowerInvariant()})", c.transform.position);
            reason = null;
            return true;
        }

        public bool TryPickUp(Grabbable target, out string reason)
        {
            if (carried != null)
            {
                reason = $"already carrying {NameOf(carried)}";
                return false;
            }
            if (!target.CanBeCarried)
            {
                reason = "too heavy to lift";
                return false;
            }
            if (target.IsCarried)
            {
                reason = "someone else is carrying it";
                return false;
            }
            if (!InReach(target))
            {
                reason = "out of reach";
                return false;
            }

            // Set before BeginCarry so the carried state is already in place for whatever that
            // call does.
            carried = target;
            target.BeginCarry(this);
            Record($"picked up {NameOf(target)}", target.transform.position);
            reason = null;
            return true;
        }

        /// <returns>Whether something was dropped.</returns>
        public bool Drop()
        {
            if (carried == null)
            {
                return false;
            }
            var dropped = carried;
            // Cleared before EndCarry, so nothing EndCarry triggers can see this object as still
            // held.
            carried = null;
            dropped.EndCarry();
            Record($"put down {NameOf(dropped)}", dropped.transform.position);
            return true;
        }

        public bool Throw(Vector3 direction)
        {
            if (carried == null)
            {
                return false;
            }
            var thrown = carried;
            carried = null;
            thrown.EndCarry();
            // VelocityChange ignores mass, so every thrown object leaves at throwImpulse m/s, 10
            // by default; a zero direction normalizes to zero and just drops it.
            thrown.Body.AddForce(direction.normalized * throwImpulse, ForceMode.VelocityChange);
            Record($"threw {NameOf(thrown)}", thrown.transform.position);
            return true;
        }

        void Record(string text, Vector3 where) => WorldEvents.Record(ActorName, text, where);

        static string NameOf(Component c)
        {
            var entity = c.GetComponentInParent<WorldEntity>();
            return entity != null ? entity.DisplayName : c.name;
        }

        /// <summary>Hint line for the HUD describing the current focus.</summary>
        public string CurrentPrompt
        {
            get
            {
                if (carried != null)
                {
                    return "[E] Drop    [Click] Throw";
                }
                // A focused interactable that refuses use falls through to the grab prompt, or to
                // no prompt at all.
                if (FocusedInteractable != null && FocusedInteractable.CanInteract(this))
                {
                    return $"[E] {FocusedInteractable.Prompt}";
                }
                if (FocusedGrabbable != null)
                {
                    return FocusedGrabbable.CanBeCarried ? "[E] Pick up" : "Too heavy";
                }
                return null;
            }
        }
    }
}
