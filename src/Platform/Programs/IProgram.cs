namespace Platform.Programs
{
    /// <summary>
    /// Who is making plays: a human player or an agent.
    /// </summary>
    public enum ProgramPlayer
    {
        /// <summary>
        /// The numeric values are explicit, so serialized or stored values keep their meaning if
        /// members are reordered.
        /// </summary>
        Human = 0,
        Agent = 1
    }

    /// <summary>
    /// A launchable program with a start and a stop.
    /// </summary>
    public interface IProgram
    {
        /// <summary>Stable id used for launching.</summary>
        string Id { get; }

        /// <summary>Human-readable name.</summary>
        string DisplayName { get; }

        /// <summary>
        /// Attaches to the world and takes control.
        /// </summary>
        void Start(ProgramContext context);

        /// <summary>
        /// Releases everything this launch held.
        /// </summary>
        void Stop();
    }
}
