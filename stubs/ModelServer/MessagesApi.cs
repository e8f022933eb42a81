// A plain stand-in for the language-model services, not a model: POST /v1/messages in the shape of
// the Anthropic Messages API. The whole conversation comes with every request, so nothing is stored;
// the answer is computed from it by PlainModel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    internal sealed class MessagesApi
    {
        static readonly Regex ToolName = new Regex("^[a-zA-Z0-9_-]{1,128}$");
        static readonly HashSet<string> BlockTypes = new HashSet<string>
        {
            "text", "image", "document", "tool_use", "tool_result", "thinking", "redacted_thinking",
            "server_tool_use", "web_search_tool_result", "search_result", "container_upload",
        };

        int nextMessage, nextToolUse, nextRequest;

        public Reply Handle(HttpRequest request)
        {
            // The key is checked before the body is read, as the real service does.
            var key = request.Header("x-api-key");
            if (string.IsNullOrWhiteSpace(key)) return Error(401, "authentication_error", "x-api-key header is required");
            if (key.Trim().StartsWith("invalid", StringComparison.OrdinalIgnoreCase)) return Error(401, "authentication_error", "invalid x-api-key");
            if (string.IsNullOrWhiteSpace(request.Header("anthropic-version"))) return Error(400, "invalid_request_error", "anthropic-version: header is required");

            var body = Wire.ParseObject(request.BodyText, out var parseError);
            if (body == null) return Error(400, "invalid_request_error", "There was an error parsing the body of your request: " + parseError);

            var invalid = Validate(body);
            if (invalid != null) return Error(400, "invalid_request_error", invalid);

            var facts = Gather(body);
            var answer = PlainModel.Decide(facts);
            return Answer(body, answer, request.BodyText.Length);
        }

        /// <summary>An error body in this API's shape: {"type":"error","error":{"type","message"}}.</summary>
        public static Reply Error(int status, string type, string message)
        {
            var reply = Reply.Json(status, new JObject
            {
                ["type"] = "error",
                ["error"] = new JObject { ["type"] = type, ["message"] = message },
            }, type + ": " + message);
            return reply;
        }

        /// <summary>The checks the real service makes that a provider is most likely to trip over.</summary>
        static string Validate(JObject body)
        {
            if (!(body["model"] is JValue model) || model.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)model)) return "model: Field required";
            if (!(body["max_tokens"] is JValue maxTokens) || maxTokens.Type != JTokenType.Integer) return "max_tokens: Field required (an integer)";
            if ((long)maxTokens < 1) return "max_tokens: Input should be greater than or equal to 1";

            if (body["system"] != null && body["system"].Type != JTokenType.String && body["system"].Type != JTokenType.Array && body["system"].Type != JTokenType.Null)
                return "system: Input should be a string or a list of text blocks";

            if (body["thinking"] is JObject thinking)
            {
                var type = (string)thinking["type"];
                if (type == "enabled")
                {
                    if (!(thinking["budget_tokens"] is JValue budget) || budget.Type != JTokenType.Integer) return "thinking.enabled.budget_tokens: Field required";
                    if ((long)budget < 1024) return "thinking.enabled.budget_tokens: Input should be greater than or equal to 1024";
                    if ((long)budget >= (long)maxTokens) return "`max_tokens` must be greater than `thinking.budget_tokens`";
                }
                else if (type != "disabled" && type != "adaptive") return "thinking.type: Input tag '" + type + "' does not match any of the expected tags: 'enabled', 'disabled', 'adaptive'";
            }
            else if (body["thinking"] != null && body["thinking"].Type != JTokenType.Null) return "thinking: Input should be an object";

            if (body["tools"] != null && body["tools"].Type != JTokenType.Null)
            {
                if (!(body["tools"] is JArray tools)) return "tools: Input should be a valid list";
                for (var i = 0; i < tools.Count; i++)
                {
                    if (!(tools[i] is JObject tool)) return $"tools.{i}: Input should be an object";
                    var type = (string)tool["type"];
                    // Server tools (web search and the like) have a type of their own and no schema.
                    if (type != null && type != "custom") continue;
                    var name = (string)tool["name"];
                    if (name == null) return $"tools.{i}.name: Field required";
                    if (!ToolName.IsMatch(name)) return $"tools.{i}.name: String should match pattern '^[a-zA-Z0-9_-]{{1,128}}$'";
                    if (!(tool["input_schema"] is JObject schema)) return $"tools.{i}.input_schema: Field required";
                    if ((string)schema["type"] != "object") return $"tools.{i}.input_schema.type: Input should be 'object'";
                }
            }

            if (!(body["messages"] is JArray messages)) return "messages: Field required";
            if (messages.Count == 0) return "messages: at least one message is required";
            for (var i = 0; i < messages.Count; i++)
            {
                if (!(messages[i] is JObject message)) return $"messages.{i}: Input should be an object";
                var role = (string)message["role"];
                if (role != "user" && role != "assistant") return $"messages.{i}.role: Input should be 'user' or 'assistant'";
                if (i == 0 && role != "user") return "messages: first message must use the \"user\" role";
                var content = message["content"];
                var last = i == messages.Count - 1;
                if (content is JValue v && v.Type == JTokenType.String)
                {
                    if (((string)v).Length == 0 && !(last && role == "assistant")) return $"messages.{i}: all messages must have non-empty content except for the optional final assistant message";
                    continue;
                }
                if (!(content is JArray blocks)) return $"messages.{i}.content: Input should be a string or a list of content blocks";
                if (blocks.Count == 0 && !(last && role == "assistant")) return $"messages.{i}: all messages must have non-empty content except for the optional final assistant message";
                for (var j = 0; j < blocks.Count; j++)
                {
                    var problem = CheckBlock(blocks[j], role, $"messages.{i}.content.{j}");
                    if (problem != null) return problem;
                }
            }
            return CheckToolPairs(messages);
        }

        static string CheckBlock(JToken token, string role, string where)
        {
            if (!(token is JObject block)) return where + ": Input should be an object";
            var type = (string)block["type"];
            if (type == null || !BlockTypes.Contains(type)) return where + ": Input tag '" + type + "' found using 'type' does not match any of the expected tags";
            switch (type)
            {
                case "text":
                    if (block["text"]?.Type != JTokenType.String) return where + ".text: Field required";
                    if (((string)block["text"]).Length == 0) return where + ": text content blocks must be non-empty";
                    break;
                case "image":
                    var source = block["source"] as JObject;
                    if (source == null) return where + ".source: Field required";
                    var sourceType = (string)source["type"];
                    if (sourceType == "base64")
                    {
                        var problem = Wire.CheckImage((string)source["media_type"], (string)source["data"]);
                        if (problem != null) return where + ".source: " + problem;
                    }
                    else if (sourceType != "url" && sourceType != "file") return where + ".source.type: Input tag '" + sourceType + "' does not match any of the expected tags: 'base64', 'url', 'file'";
                    break;
                case "tool_use":
                    if (role != "assistant") return where + ": tool_use blocks can only be in assistant messages";
                    if (string.IsNullOrEmpty((string)block["id"])) return where + ".id: Field required";
                    if (string.IsNullOrEmpty((string)block["name"])) return where + ".name: Field required";
                    if (!(block["input"] is JObject)) return where + ".input: Input should be an object";
                    break;
                case "tool_result":
                    if (role != "user") return where + ": tool_result blocks can only be in user messages";
                    if (string.IsNullOrEmpty((string)block["tool_use_id"])) return where + ".tool_use_id: Field required";
                    var content = block["content"];
                    if (content is JArray parts)
                    {
                        for (var k = 0; k < parts.Count; k++)
                        {
                            var partType = (string)parts[k]?["type"];
                            if (partType != "text" && partType != "image" && partType != "document" && partType != "search_result")
                                return $"{where}.content.{k}: Input tag '{partType}' found using 'type' does not match any of the expected tags: 'text', 'image', 'document', 'search_result'";
                            var problem = CheckBlock(parts[k], role, $"{where}.content.{k}");
                            if (problem != null) return problem;
                        }
                    }
                    else if (content != null && content.Type != JTokenType.String && content.Type != JTokenType.Null)
                        return where + ".content: Input should be a string or a list of content blocks";
                    if (block["is_error"] != null && block["is_error"].Type != JTokenType.Boolean && block["is_error"].Type != JTokenType.Null)
                        return where + ".is_error: Input should be a valid boolean";
                    break;
            }
            return null;
        }

        /// <summary>
        /// Every tool_use must be answered by a tool_result in the very next (user) message, and every
        /// tool_result must answer a tool_use of the message just before it.
        /// </summary>
        static string CheckToolPairs(JArray messages)
        {
            for (var i = 0; i < messages.Count; i++)
            {
                var role = (string)messages[i]["role"];
                if (role == "assistant")
                {
                    var uses = Blocks(messages[i]).Where(b => (string)b["type"] == "tool_use").Select(b => (string)b["id"]).ToList();
                    // A final assistant message is a prefill; it is not answered yet.
                    if (uses.Count == 0 || i == messages.Count - 1) continue;
                    var answered = new HashSet<string>(Blocks(messages[i + 1]).Where(b => (string)b["type"] == "tool_result").Select(b => (string)b["tool_use_id"]));
                    var missing = uses.Where(id => !answered.Contains(id) || (string)messages[i + 1]["role"] != "user").ToList();
                    if (missing.Count > 0)
                        return $"messages.{i + 1}: `tool_use` ids were found without `tool_result` blocks immediately after: {string.Join(", ", missing)}. Each `tool_use` block must have a corresponding `tool_result` block in the next message.";
                }
                else
                {
                    var blocks = Blocks(messages[i]).ToList();
                    var previousUses = i > 0 && (string)messages[i - 1]["role"] == "assistant"
                        ? new HashSet<string>(Blocks(messages[i - 1]).Where(b => (string)b["type"] == "tool_use").Select(b => (string)b["id"]))
                        : new HashSet<string>();
                    for (var j = 0; j < blocks.Count; j++)
                    {
                        if ((string)blocks[j]["type"] != "tool_result") continue;
                        var id = (string)blocks[j]["tool_use_id"];
                        if (!previousUses.Contains(id))
                            return $"messages.{i}.content.{j}: unexpected `tool_use_id` found in `tool_result` blocks: {id}. Each `tool_result` block must have a corresponding `tool_use` block in the previous message.";
                    }
                }
            }
            return null;
        }

        static IEnumerable<JObject> Blocks(JToken message) => (message["content"] as JArray ?? new JArray()).OfType<JObject>();

        static string TextOf(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null) return "";
            if (content.Type == JTokenType.String) return (string)content;
            return string.Join("\n", (content as JArray ?? new JArray()).OfType<JObject>()
                .Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));
        }

        static void AddImage(ConversationFacts facts, JObject block)
        {
            var source = block["source"] as JObject;
            if ((string)source?["type"] == "base64") facts.ImageSizes.Add(PlainModel.Base64Length((string)source["data"]));
        }

        static ConversationFacts Gather(JObject body)
        {
            var facts = new ConversationFacts();
            if (body["tools"] is JArray tools)
                foreach (var tool in tools.OfType<JObject>())
                    if ((string)tool["name"] is string name) facts.OfferedTools.Add(name);

            var messages = (JArray)body["messages"];
            facts.Goal = TextOf(messages[0]["content"]);
            for (var i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                if ((string)message["role"] == "assistant")
                {
                    facts.CallsMade += Blocks(message).Count(b => (string)b["type"] == "tool_use");
                    continue;
                }
                var text = TextOf(message["content"]);
                if (text.Trim().Length > 0) facts.LastUserText = text;
                foreach (var block in Blocks(message))
                {
                    switch ((string)block["type"])
                    {
                        case "image":
                            if (i > 0) AddImage(facts, block);
                            break;
                        case "tool_result":
                            facts.LastResultText = TextOf(block["content"]);
                            facts.LastResultIsError = (bool?)block["is_error"] ?? false;
                            if (block["content"] is JArray parts)
                                foreach (var part in parts.OfType<JObject>().Where(p => (string)p["type"] == "image"))
                                    AddImage(facts, part);
                            break;
                    }
                }
            }
            return facts;
        }

        Reply Answer(JObject body, PlainAnswer answer, int requestChars)
        {
            var content = new JArray();
            string stopReason;
            var summary = answer.Describe();
            JObject stopDetails = null;
            switch (answer.Kind)
            {
                case PlainAnswer.AnswerKind.ToolCall:
                    var id = "toolu_" + Interlocked.Increment(ref nextToolUse);
                    content.Add(new JObject { ["type"] = "tool_use", ["id"] = id, ["name"] = answer.ToolName, ["input"] = answer.Arguments });
                    stopReason = "tool_use";
                    summary += " (" + id + ")";
                    break;
                case PlainAnswer.AnswerKind.Refusal:
                    // The real service answers a refusal with 200, no content, and the reason in stop_details.
                    stopReason = "refusal";
                    stopDetails = new JObject { ["type"] = "refusal", ["category"] = null, ["explanation"] = answer.Text };
                    break;
                default:
                    content.Add(new JObject { ["type"] = "text", ["text"] = answer.Text });
                    stopReason = "end_turn";
                    break;
            }

            var reply = new JObject
            {
                ["id"] = "msg_" + Interlocked.Increment(ref nextMessage),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = (string)body["model"],
                ["content"] = content,
                ["stop_reason"] = stopReason,
                ["stop_sequence"] = null,
            };
            if (stopDetails != null) reply["stop_details"] = stopDetails;
            reply["usage"] = new JObject
            {
                ["input_tokens"] = PlainModel.Tokens(requestChars),
                ["output_tokens"] = PlainModel.Tokens(content.ToString(Newtonsoft.Json.Formatting.None).Length),
                ["cache_creation_input_tokens"] = 0,
                ["cache_read_input_tokens"] = 0,
            };
            var result = Reply.Json(200, reply, stopReason + " · " + summary);
            result.Headers.Add(("request-id", "req_" + Interlocked.Increment(ref nextRequest)));
            return result;
        }
    }
}
