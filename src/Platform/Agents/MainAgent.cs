namespace Platform.Agents
{
    /// <summary>
    /// Fixed identity of the built-in agent: a stable id and a fallback display name.
    /// </summary>
    public static class MainAgent
    {
        /// <summary>
        /// Id the main agent is known by.
        /// </summary>
        public const string Id = "agent";

        /// <summary>
        /// Display name used when no other name is supplied.
        /// </summary>
        public const string DefaultName = "Agent";
    }
}
