namespace Platform.Interaction
{
    /// <summary>
    /// Something an interactor can interact with.
    /// </summary>
    public interface IInteractable
    {
        /// <summary>Short verb shown in the interact prompt, e.g. "Open", "Take".</summary>
        string Prompt { get; }

        /// <summary>True when interaction is currently possible for this interactor.</summary>
        bool CanInteract(Interactor interactor);

        /// <summary>Execute the interaction.</summary>
        void Interact(Interactor interactor);
    }
}
