using Newtonsoft.Json.Linq;

namespace Platform.Programs
{
    /// <summary>
    /// A program whose play an agent can drive: it publishes a manifest, takes
    /// named actions with JSON arguments, and reports observations and events back.
    /// </summary>
    public interface IAgentPlayable
    {
        /// <summary>Self-description of the program.</summary>
        GameManifest Manifest { get; }

        /// <summary>Raised when the program emits a game event.</summary>
        event System.Action<GameEvent> Emitted;

        /// <summary>
        /// Applies an action by name with its JSON arguments and returns the
        /// resulting report serialized as JSON.
        /// </summary>
        string Act(string action, JObject args);

        /// <summary>Current observation of the program's state.</summary>
        JObject Observe();

        /// <summary>
        /// The structured report of the last move.
        /// </summary>
        JObject LastReport { get; }
    }
}
