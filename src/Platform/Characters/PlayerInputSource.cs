using Platform.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Platform.Characters
{
    /// <summary>
    /// Character input from the keyboard and mouse, through the project's input actions
    /// (Player/Move, Look, Jump, Sprint). Gives nothing while the cursor is free or a text field
    /// has the keyboard, so typing or clicking UI never walks the body.
    /// </summary>
    public class PlayerInputSource : MonoBehaviour, ICharacterInput
    {
        [Tooltip("Degrees of turn per pixel of mouse movement.")]
        [SerializeField] float lookSensitivity = 0.1f;

        InputAction moveAction;
        InputAction lookAction;
        InputAction jumpAction;
        InputAction sprintAction;

        void Awake()
        {
            // The true argument makes a missing action throw here, as PlayerInteractionInput does,
            // rather than failing on every frame later.
            moveAction = InputSystem.actions.FindAction("Player/Move", true);
            lookAction = InputSystem.actions.FindAction("Player/Look", true);
            jumpAction = InputSystem.actions.FindAction("Player/Jump", true);
            sprintAction = InputSystem.actions.FindAction("Player/Sprint", true);
        }

        /// <summary>
        /// Taking the body means taking the mouse: the cursor is locked so mouse look and the
        /// interaction keys (which also need a locked cursor) work at once. A window that has the
        /// keyboard keeps its free cursor.
        /// </summary>
        void OnEnable()
        {
            if (UIFocus.CapturesInput) return;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>Handing the body back frees the cursor again for the observer's UI.</summary>
        void OnDisable()
        {
            if (Cursor.lockState != CursorLockMode.Locked) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Read live on every query rather than cached in Update, so the motor sees this frame's
        /// keys whatever order the two components update in.
        /// </summary>
        bool Listening =>
            isActiveAndEnabled && moveAction != null &&
            Cursor.lockState == CursorLockMode.Locked && !UIFocus.CapturesInput;

        /// <summary>WASD (or a stick), -1..1 on each axis.</summary>
        public Vector2 Move => Listening ? moveAction.ReadValue<Vector2>() : Vector2.zero;

        /// <summary>Mouse movement this frame, in degrees of yaw (x) and pitch (y).</summary>
        public Vector2 LookDelta => Listening ? lookAction.ReadValue<Vector2>() * lookSensitivity : Vector2.zero;

        public bool JumpPressed => Listening && jumpAction.WasPressedThisFrame();

        public bool JumpHeld => Listening && jumpAction.IsPressed();

        public bool Sprint => Listening && sprintAction.IsPressed();
    }
}
