using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Platform.Agents.Mcp
{
    /// <summary>
    /// One tool an agent can call: its name, what it does, the JSON schema of its arguments, and
    /// the handler that runs it, bounded by a timeout.
    /// </summary>
    public class McpTool
    {
        /// <summary>
        /// Bound for tools that name none. Long enough for short actions such as drop or jump;
        /// tools that may walk or wait pass their own.
        /// </summary>
        public const int DefaultTimeoutSeconds = 30;

        /// <summary>The name a model or script calls the tool by.</summary>
        public string Name { get; }

        /// <summary>What the tool does, written for the model.</summary>
        public string Description { get; }

        /// <summary>The JSON schema of the arguments: an object with <c>properties</c> and <c>required</c>.</summary>
        public JObject InputSchema { get; }

        /// <summary>
        /// Runs the tool with its arguments. A reply that does not come within the tool's timeout
        /// ends as an error result, because the handlers themselves never give up waiting.
        /// </summary>
        public Func<JObject, Task<ToolResult>> Handler { get; }

        readonly Func<JObject, Task<ToolResult>> handler;
        readonly int timeoutSeconds;

        /// <summary>Creates a tool. A timeout of zero or less waits for the handler without bound.</summary>
        public McpTool(string name, string description, JObject inputSchema,
                       Func<JObject, Task<ToolResult>> handler, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            Name = name;
            Description = description;
            InputSchema = inputSchema ?? Schema();
            this.handler = handler;
            this.timeoutSeconds = timeoutSeconds;
            Handler = Invoke;
        }

        Task<ToolResult> Invoke(JObject args)
        {
            // The handler is started synchronously so that a throw reaches the caller's own catch,
            // and a reply that is already there is handed back as the same completed task: the
            // Lua runner reads query tools' results without awaiting them.
            var task = handler(args);
            if (task == null) return Task.FromResult(ToolResult.Error($"'{Name}' gave no reply."));
            if (task.IsCompleted || timeoutSeconds <= 0) return task;
            return WithTimeout(task);
        }

        async Task<ToolResult> WithTimeout(Task<ToolResult> task)
        {
            // The game runs on one main thread, so the bound is awaited, never blocked on; the
            // continuation comes back on the main loop like any other.
            using (var cts = new CancellationTokenSource())
            {
                var timer = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cts.Token);
                var first = await Task.WhenAny(task, timer);
                // Cancelling frees the timer as soon as the reply wins.
                cts.Cancel();
                if (first != task)
                    return ToolResult.Error($"'{Name}' did not finish within {timeoutSeconds} s. It may still be running.");
                return await task;
            }
        }

        /// <summary>
        /// Builds an object schema: {"type":"object","properties":{name:{type,description}},"required":[...]}.
        /// </summary>
        public static JObject Schema(params (string name, string type, string description, bool required)[] properties)
        {
            var props = new JObject();
            var requiredNames = new JArray();
            foreach (var (name, type, description, isRequired) in properties)
            {
                props[name] = new JObject { ["type"] = type, ["description"] = description };
                if (isRequired) requiredNames.Add(name);
            }
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = requiredNames
            };
        }
    }
}
