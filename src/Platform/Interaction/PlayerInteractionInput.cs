/*
 * Each frame while the cursor is locked, an Interact press goes to the interactor's use-focused
 * logic. An Attack press throws whatever is carried along the eye's forward direction.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Platform.Interaction
{
    /// <summary>Maps Interact/Attack presses onto the interactor.</summary>
    [RequireComponent(typeof(Interactor))]
    public class PlayerInteractionInput : MonoBehaviour
    {
        Interactor interactor;
        InputAction interactAction;
        InputAction attackAction;

        void Awake()
        {
            interactor = GetComponent<Interactor>();
            // Passing true makes FindAction throw if the action is missing, so a missing binding
            // fails here at Awake.
            interactAction = InputSystem.actions.FindAction("Player/Interact", true);
            attackAction = InputSystem.actions.FindAction("Player/Attack", true);
        }

        void Update()
        {
            if (Cursor.lockState != CursorLockMode.Locked)
            {
                return; // typing into the chat box, reading the menu, etc.
            }

            if (interactAction.WasPressedThisFrame())
            {
                interactor.UseFocused();
            }

            // Interact is handled first, so an Interact press that drops the item leaves nothing
            // to throw in the same frame.
            if (interactor.Carried != null && attackAction.WasPressedThisFrame())
            {
                interactor.Throw(interactor.Eye.forward);
            }
        }
    }
}
