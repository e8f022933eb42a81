/*
 * Each frame the motor takes the first enabled input component and turns the body by its look yaw
 * while pitching only the head. It then blends the horizontal speed toward the input's target and
 * fires a jump when a buffered press falls inside the grounded window. Gravity is scaled by the
 * jump phase, and the combined velocity goes through CharacterController.Move. Collider contacts
 * shove loose rigidbodies, and dropping below the kill height teleports the character back to
 * where Awake recorded its spawn.
 */
using UnityEngine;

namespace Platform.Characters
{
    /// <summary>
    /// Shared movement for the player and NPCs: one controller, one feel, so
    /// NPCs traverse the same spaces the player does instead of clipping
    /// through colliders (the "boxy NPCs" this replaces had none).
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class CharacterMotor : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Pitch pivot at eye height. For the player this is the camera.")]
        [SerializeField] Transform head;

        [Header("Look")]
        [SerializeField] float maxPitch = 85f;

        [Header("Movement")]
        [SerializeField] float walkSpeed = 4.5f;
        [SerializeField] float sprintSpeed = 7.5f;
        [Tooltip("How quickly we reach target speed on the ground (m/s²).")]
        [SerializeField] float groundAcceleration = 40f;
        [Tooltip("Steering control while airborne (m/s²). Lower = more committed jumps.")]
        [SerializeField] float airAcceleration = 12f;

        [Header("Jump")]
        [SerializeField] float jumpHeight = 1.3f;
        [SerializeField] float gravity = -22f;
        [Tooltip("Extra gravity multiplier when falling, for a snappier arc.")]
        [SerializeField] float fallGravityMultiplier = 1.6f;
        [Tooltip("Gravity multiplier when jump is released early (variable jump height).")]
        [SerializeField] float lowJumpGravityMultiplier = 2.5f;
        [Tooltip("Seconds after leaving a ledge during which a jump is still allowed.")]
        [SerializeField] float coyoteTime = 0.12f;
        [Tooltip("Seconds a jump press is remembered before landing.")]
        [SerializeField] float jumpBufferTime = 0.12f;
        [SerializeField] float terminalVelocity = -40f;

        [Header("Pushing")]
        [Tooltip("How hard the character shoves loose rigidbodies by walking into them.")]
        [SerializeField] float pushPower = 2f;

        [Header("Safety")]
        [Tooltip("Falling below this height returns the character to where it spawned.")]
        [SerializeField] float killHeight = -50f;

        CharacterController controller;
        /// <summary>
        /// Collected once in Awake, so input components added later are never seen; ActiveInput
        /// picks the first enabled one in this array's order.
        /// </summary>
        ICharacterInput[] inputs;
        ICharacterInput input;

        Vector3 horizontalVelocity;
        float verticalVelocity;
        float pitch;
        bool isJumping;
        Vector3 spawnPosition;

        /// <summary>
        /// Negative infinity makes both time differences infinite, so no jump can fire until a real
        /// landing and a real press have been recorded.
        /// </summary>
        float lastGroundedTime = float.NegativeInfinity;
        float lastJumpPressedTime = float.NegativeInfinity;

        public Transform Head => head;
        public bool IsGrounded => controller.isGrounded;
        public Vector3 Velocity => horizontalVelocity + Vector3.up * verticalVelocity;
        public float Pitch => pitch;
        public float Yaw => transform.eulerAngles.y;
        public float WalkSpeed => walkSpeed;
        public float SprintSpeed => sprintSpeed;

        void Awake()
        {
            controller = GetComponent<CharacterController>();
            inputs = GetComponents<ICharacterInput>();

            if (head == null)
            {
                // Falling back to the body itself also makes HandleLook skip the head rotation, so
                // pitch is tracked but never tilts the whole character.
                head = transform;
            }

            spawnPosition = transform.position;

            if (inputs.Length == 0)
            {
                Debug.LogError($"{name}: CharacterMotor needs an ICharacterInput component.", this);
            }
        }

        void Update()
        {
            // Chosen again every frame, so enabling or disabling input components hands over
            // control; with none active the motor stops entirely, gravity included.
            input = ActiveInput();
            if (input == null)
            {
                return;
            }

            HandleLook();
            HandleMovement();

            if (transform.position.y < killHeight)
            {
                Teleport(spawnPosition);
            }
        }

        void HandleLook()
        {
            Vector2 look = input.LookDelta;
            // Subtracting look.y makes positive vertical input pitch upward, held within plus or
            // minus maxPitch, so 85 degrees by default.
            pitch = Mathf.Clamp(pitch - look.y, -maxPitch, maxPitch);

            transform.Rotate(0f, look.x, 0f, Space.Self);

            if (head != transform)
            {
                head.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            }
        }

        void HandleMovement()
        {
            float dt = Time.deltaTime;
            bool grounded = controller.isGrounded;

            if (grounded)
            {
                lastGroundedTime = Time.time;
                // Only a downward velocity is reset, so the upward launch of a jump is not
                // overwritten while the controller still reports grounded.
                if (verticalVelocity < 0f)
                {
                    verticalVelocity = -2f; // small downward bias keeps isGrounded reliable on slopes
                    isJumping = false;
                }
            }

            // Clamping stops diagonals being faster: (1, 1) becomes about (0.707, 0.707).
            Vector2 move = Vector2.ClampMagnitude(input.Move, 1f);
            float targetSpeed = input.Sprint ? sprintSpeed : walkSpeed;
            Vector3 direction = transform.right * move.x + transform.forward * move.y;
            Vector3 target = direction * targetSpeed;

            float acceleration = grounded ? groundAcceleration : airAcceleration;
            // At 40 m/s² and a 0.016 s frame the speed changes by 0.64 m/s per frame, reaching the
            // 4.5 m/s walk in about seven frames.
            horizontalVelocity = Vector3.MoveTowards(horizontalVelocity, target, acceleration * dt);

            if (input.JumpPressed)
            {
                lastJumpPressedTime = Time.time;
            }

            // A press up to 0.12 s before landing, or up to 0.12 s after leaving a ledge, still
            // jumps.
            bool wantsJump = Time.time - lastJumpPressedTime <= jumpBufferTime;
            bool canJump = Time.time - lastGroundedTime <= coyoteTime && !isJumping;

            if (wantsJump && canJump)
            {
                // This is v = sqrt(2gh) with gravity negative: 1.3 × 2 × 22 = 57.2, so about 7.56
                // m/s up.
                verticalVelocity = Mathf.Sqrt(jumpHeight * -2f * gravity);
                isJumping = true;
                // Clearing both timestamps spends the press and the grounded window, so one press
                // cannot jump twice.
                lastJumpPressedTime = float.NegativeInfinity;
                lastGroundedTime = float.NegativeInfinity;
            }

            float gravityScale = gravity;
            // With the defaults, falling uses −35.2 m/s², and rising after jump is released uses
            // −55 m/s², which cuts the jump short.
            if (verticalVelocity < 0f)
            {
                gravityScale *= fallGravityMultiplier;
            }
            else if (isJumping && !input.JumpHeld)
            {
                gravityScale *= lowJumpGravityMultiplier;
            }

            // Max is used because terminal velocity is negative, so falls are capped at 40 m/s.
            verticalVelocity = Mathf.Max(verticalVelocity + gravityScale * dt, terminalVelocity);

            Vector3 velocity = horizontalVelocity + Vector3.up * verticalVelocity;
            // Move expects a displacement for this frame, hence velocity times dt.
            CollisionFlags flags = controller.Move(velocity * dt);

            if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f)
            {
                verticalVelocity = 0f; // bonked head; start falling now
            }
        }

        ICharacterInput ActiveInput()
        {
            foreach (var candidate in inputs)
            {
                if (candidate is Behaviour behaviour && behaviour.isActiveAndEnabled)
                {
                    return candidate;
                }
            }
            return null;
        }

        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            var body = hit.collider.attachedRigidbody;
            // Skips bodies without a rigidbody, kinematic ones, and hits from mostly downward
            // motion, such as standing on the object.
            if (body == null || body.isKinematic || hit.moveDirection.y < -0.3f)
            {
                return;
            }

            Vector3 push = new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z);
            // Dividing by mass, floored at 1, shoves heavier bodies less: walking at 4.5 m/s into
            // a 3 kg body adds 2 × 4.5 / 3 = 3 m/s.
            body.AddForce(push * (pushPower * horizontalVelocity.magnitude / Mathf.Max(body.mass, 1f)),
                          ForceMode.VelocityChange);
        }

        public void Teleport(Vector3 position)
        {
            // The controller is disabled so that it cannot override the direct position write.
            controller.enabled = false;
            transform.position = position;
            controller.enabled = true;
            // Both velocity parts are cleared so that fall speed does not carry over after a
            // respawn.
            horizontalVelocity = Vector3.zero;
            verticalVelocity = 0f;
        }
    }
}
