using System.Collections.Generic;
using System.Threading.Tasks;
using Platform.Agents.Mcp;

namespace Platform.Agents.Llm
{
    /// <summary>
    /// A chat model API the game can drive: a session is begun once, then advanced
    /// turn by turn, with tool results fed back between turns.
    /// </summary>
    public interface ILlmProvider
    {
        /// <summary>Name shown for this provider.</summary>
        string DisplayName { get; }

        /// <summary>
        /// Sets up the session: the system instructions, the goal, the tools on
        /// offer, and the model parameters.
        /// </summary>
        void Begin(string instructions, string goal, IReadOnlyList<ToolSpec> tools, string model, string effort);

        /// <summary>Runs one model call against the session.</summary>
        Task<LlmTurn> NextTurn(LlmHttp http);

        /// <summary>
        /// Adds the results of the last turn's tool calls, each paired with its call.
        /// </summary>
        void AddToolResults(IReadOnlyList<(ToolCall call, ToolResult result)> results);
    }
}
