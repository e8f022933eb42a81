// A plain stand-in for the language-model services, not a model: POST /v1/responses in the shape of
// the OpenAI Responses API. Responses are kept in memory by id, so a request with
// previous_response_id continues the stored conversation; the answer is computed by PlainModel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    internal sealed class ResponsesApi
    {
        static readonly Regex FunctionName = new Regex("^[a-zA-Z0-9_-]{1,64}$");
        static readonly Regex DataUrl = new Regex(@"^data:([^;,]+);base64,(.*)$", RegexOptions.Singleline);

        /// <summary>One stored response: the items of its request's input, then its output items.</summary>
        sealed class Stored
        {
            public string PreviousId;
            public List<JObject> Items;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Stored> store = new Dictionary<string, Stored>();
        int nextResponse, nextCall, nextItem, nextRequest;

        public Reply Handle(HttpRequest request)
        {
            // The key is checked before the body is read, as the real service does.
            var auth = request.Header("Authorization") ?? "";
            var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            if (key.Length == 0)
                return Error(401, "invalid_request_error", "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", null, "invalid_api_key");
            if (key.StartsWith("invalid", StringComparison.OrdinalIgnoreCase))
                return Error(401, "invalid_request_error", "Incorrect API key provided: " + Mask(key) + ".", null, "invalid_api_key");

            var body = Wire.ParseObject(request.BodyText, out var parseError);
            if (body == null)
                return Error(400, "invalid_request_error", "We could not parse the JSON body of your request. (HINT: This likely means you aren't using your HTTP library correctly. The OpenAI API expects a JSON payload.) " + parseError, null, null);

            var invalid = Validate(body);
            if (invalid != null) return invalid;

            // The conversation so far: the stored chain, oldest first, then this request's input.
            var previousId = (string)body["previous_response_id"];
            var history = new List<JObject>();
            if (!string.IsNullOrEmpty(previousId))
            {
                lock (gate)
                {
                    if (!store.ContainsKey(previousId))
                        return Error(400, "invalid_request_error", "Previous response with id '" + previousId + "' not found.", "previous_response_id", "previous_response_not_found");
                    var chain = new List<Stored>();
                    for (var id = previousId; id != null && store.TryGetValue(id, out var s); id = s.PreviousId) chain.Add(s);
                    chain.Reverse();
                    foreach (var s in chain) history.AddRange(s.Items.Select(i => (JObject)i.DeepClone()));
                }
            }
            var input = NormaliseInput(body["input"]);
            var conversation = history.Concat(input).ToList();

            var pairing = CheckCallOutputs(conversation);
            if (pairing != null) return pairing;

            var facts = Gather(body, conversation, history.Count);
            var answer = PlainModel.Decide(facts);
            return Answer(body, answer, input, previousId, request.BodyText.Length);
        }

        /// <summary>An error body in this API's shape: {"error":{"message","type","param","code"}}.</summary>
        public static Reply Error(int status, string type, string message, string param, string code)
        {
            return Reply.Json(status, new JObject
            {
                ["error"] = new JObject { ["message"] = message, ["type"] = type, ["param"] = param, ["code"] = code },
            }, (code ?? type) + ": " + message);
        }

        static string Mask(string key) => key.Length <= 8 ? "****" : key.Substring(0, 4) + "*****" + key.Substring(key.Length - 4);

        static Reply Invalid(string message, string param, string code = null) => Error(400, "invalid_request_error", message, param, code);

        /// <summary>The checks the real service makes that a provider is most likely to trip over.</summary>
        static Reply Validate(JObject body)
        {
            if (!(body["model"] is JValue model) || model.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)model))
                return Invalid("Missing required parameter: 'model'.", "model", "missing_required_parameter");

            var input = body["input"];
            if (input == null || input.Type == JTokenType.Null)
            {
                if (body["previous_response_id"] == null) return Invalid("Missing required parameter: 'input'.", "input", "missing_required_parameter");
            }
            else if (input.Type != JTokenType.String && input.Type != JTokenType.Array)
                return Invalid("Invalid type for 'input': expected a string or an array of input items.", "input", "invalid_type");
            else if (input is JArray items)
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var problem = CheckItem(items[i], $"input[{i}]");
                    if (problem != null) return Invalid(problem, $"input[{i}]");
                }
            }

            if (body["previous_response_id"] != null && body["previous_response_id"].Type != JTokenType.String && body["previous_response_id"].Type != JTokenType.Null)
                return Invalid("Invalid type for 'previous_response_id': expected a string.", "previous_response_id", "invalid_type");

            if (body["tools"] != null && body["tools"].Type != JTokenType.Null)
            {
                if (!(body["tools"] is JArray tools)) return Invalid("Invalid type for 'tools': expected an array.", "tools", "invalid_type");
                for (var i = 0; i < tools.Count; i++)
                {
                    if (!(tools[i] is JObject tool)) return Invalid($"Invalid type for 'tools[{i}]': expected an object.", $"tools[{i}]", "invalid_type");
                    if ((string)tool["type"] == null) return Invalid($"Missing required parameter: 'tools[{i}].type'.", $"tools[{i}].type", "missing_required_parameter");
                    if ((string)tool["type"] != "function") continue;
                    var name = (string)tool["name"];
                    if (name == null) return Invalid($"Missing required parameter: 'tools[{i}].name'.", $"tools[{i}].name", "missing_required_parameter");
                    if (!FunctionName.IsMatch(name)) return Invalid($"Invalid 'tools[{i}].name': string does not match pattern. Expected a string that matches the pattern '^[a-zA-Z0-9_-]+$'.", $"tools[{i}].name", "invalid_value");
                    if (tool["parameters"] != null && tool["parameters"].Type != JTokenType.Null && !(tool["parameters"] is JObject))
                        return Invalid($"Invalid type for 'tools[{i}].parameters': expected an object.", $"tools[{i}].parameters", "invalid_type");
                }
            }

            // Older chat models take no reasoning settings; the provider retries without them.
            if (body["reasoning"] is JObject reasoning && reasoning["effort"] != null && ((string)model).StartsWith("gpt-4", StringComparison.OrdinalIgnoreCase))
                return Invalid("Unsupported parameter: 'reasoning.effort' is not supported with this model.", "reasoning.effort", "unsupported_parameter");

            if (body["max_output_tokens"] is JValue max && max.Type == JTokenType.Integer && (long)max < 16)
                return Invalid("Invalid 'max_output_tokens': integer below minimum value. Expected a value >= 16, but got " + (long)max + " instead.", "max_output_tokens", "integer_below_min_value");
            return null;
        }

        static string CheckItem(JToken token, string where)
        {
            if (!(token is JObject item)) return $"Invalid type for '{where}': expected an object.";
            var type = (string)item["type"];
            if (type == null || type == "message")
            {
                var role = (string)item["role"];
                if (role != "user" && role != "assistant" && role != "system" && role != "developer")
                    return $"Invalid value for '{where}.role': expected one of 'user', 'assistant', 'system', 'developer'.";
                var content = item["content"];
                if (content is JValue v && v.Type == JTokenType.String) return null;
                if (!(content is JArray parts)) return $"Invalid type for '{where}.content': expected a string or an array of content parts.";
                for (var k = 0; k < parts.Count; k++)
                {
                    var problem = CheckPart(parts[k], $"{where}.content[{k}]");
                    if (problem != null) return problem;
                }
                return null;
            }
            switch (type)
            {
                case "function_call_output":
                    if (string.IsNullOrEmpty((string)item["call_id"])) return $"Missing required parameter: '{where}.call_id'.";
                    var output = item["output"];
                    if (output == null) return $"Missing required parameter: '{where}.output'.";
                    if (output is JArray outParts)
                    {
                        for (var k = 0; k < outParts.Count; k++)
                        {
                            var problem = CheckPart(outParts[k], $"{where}.output[{k}]");
                            if (problem != null) return problem;
                        }
                    }
                    else if (output.Type != JTokenType.String) return $"Invalid type for '{where}.output': expected a string or an array of content parts.";
                    return null;
                case "function_call":
                    if (string.IsNullOrEmpty((string)item["call_id"])) return $"Missing required parameter: '{where}.call_id'.";
                    if (string.IsNullOrEmpty((string)item["name"])) return $"Missing required parameter: '{where}.name'.";
                    if (item["arguments"]?.Type != JTokenType.String) return $"Invalid type for '{where}.arguments': expected a string.";
                    return null;
                case "reasoning":
                case "item_reference":
                    return null;
                default:
                    return $"Invalid value: '{type}'. Supported values for '{where}.type' are 'message', 'function_call', 'function_call_output', 'reasoning' and 'item_reference'.";
            }
        }

        static string CheckPart(JToken token, string where)
        {
            if (!(token is JObject part)) return $"Invalid type for '{where}': expected an object.";
            var type = (string)part["type"];
            switch (type)
            {
                case "input_text":
                case "output_text":
                    if (part["text"]?.Type != JTokenType.String) return $"Missing required parameter: '{where}.text'.";
                    return null;
                case "refusal":
                case "input_file":
                    return null;
                case "input_image":
                    var url = (string)part["image_url"];
                    if (url == null && part["file_id"] == null) return $"Missing required parameter: '{where}.image_url'.";
                    if (url == null || url.StartsWith("http://") || url.StartsWith("https://")) return null;
                    var m = DataUrl.Match(url);
                    if (!m.Success) return $"Invalid '{where}.image_url': expected a URL or a base64 data URL (data:image/...;base64,...).";
                    var problem = Wire.CheckImage(m.Groups[1].Value, m.Groups[2].Value);
                    return problem == null ? null : $"Invalid '{where}.image_url': {problem}.";
                default:
                    return $"Invalid value: '{type}'. Supported values for '{where}.type' are 'input_text', 'input_image', 'input_file', 'output_text' and 'refusal'.";
            }
        }

        static List<JObject> NormaliseInput(JToken input)
        {
            if (input == null || input.Type == JTokenType.Null) return new List<JObject>();
            if (input.Type == JTokenType.String) return new List<JObject> { new JObject { ["type"] = "message", ["role"] = "user", ["content"] = (string)input } };
            return input.OfType<JObject>().Select(i => (JObject)i.DeepClone()).ToList();
        }

        static bool IsMessage(JObject item) => (string)item["type"] == null || (string)item["type"] == "message";

        /// <summary>
        /// Every function_call_output must answer a function_call of the conversation, and every
        /// function_call must have its output by the time the model is asked again.
        /// </summary>
        static Reply CheckCallOutputs(List<JObject> conversation)
        {
            var calls = conversation.Where(i => (string)i["type"] == "function_call").Select(i => (string)i["call_id"]).ToList();
            var outputs = conversation.Where(i => (string)i["type"] == "function_call_output").Select(i => (string)i["call_id"]).ToList();
            var known = new HashSet<string>(calls);
            foreach (var id in outputs)
                if (!known.Contains(id)) return Invalid("No tool call found for function call output with call_id " + id + ".", "input");
            var answered = new HashSet<string>(outputs);
            foreach (var id in calls)
                if (!answered.Contains(id)) return Invalid("No tool output found for function call " + id + ".", "input");
            return null;
        }

        static string TextOfContent(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null) return "";
            if (content.Type == JTokenType.String) return (string)content;
            return string.Join("\n", (content as JArray ?? new JArray()).OfType<JObject>()
                .Where(p => (string)p["type"] == "input_text" || (string)p["type"] == "output_text").Select(p => (string)p["text"]));
        }

        static void AddImages(ConversationFacts facts, JToken parts)
        {
            foreach (var part in (parts as JArray ?? new JArray()).OfType<JObject>())
                if ((string)part["type"] == "input_image" && (string)part["image_url"] is string url && url.StartsWith("data:"))
                    facts.ImageSizes.Add(PlainModel.Base64Length(url));
        }

        static ConversationFacts Gather(JObject body, List<JObject> conversation, int historyCount)
        {
            var facts = new ConversationFacts();
            if (body["tools"] is JArray tools)
                foreach (var tool in tools.OfType<JObject>())
                    if ((string)tool["type"] == "function" && (string)tool["name"] is string name) facts.OfferedTools.Add(name);

            var seenGoal = false;
            foreach (var item in conversation)
            {
                if (IsMessage(item))
                {
                    if ((string)item["role"] != "user") continue;
                    var text = TextOfContent(item["content"]);
                    if (!seenGoal)
                    {
                        // The first user message is the goal; images in it are not tool results.
                        seenGoal = true;
                        facts.Goal = text;
                    }
                    else AddImages(facts, item["content"]);
                    if (text.Trim().Length > 0) facts.LastUserText = text;
                    continue;
                }
                switch ((string)item["type"])
                {
                    case "function_call":
                        facts.CallsMade++;
                        break;
                    case "function_call_output":
                        var output = item["output"];
                        facts.LastResultText = output.Type == JTokenType.String ? (string)output : TextOfContent(output);
                        // The output carries no error flag; the provider marks errors with a prefix.
                        facts.LastResultIsError = false;
                        AddImages(facts, output);
                        break;
                }
            }
            return facts;
        }

        Reply Answer(JObject body, PlainAnswer answer, List<JObject> input, string previousId, int requestChars)
        {
            var output = new JArray();
            var summary = answer.Describe();
            if (body["reasoning"] is JObject)
                output.Add(new JObject { ["type"] = "reasoning", ["id"] = "rs_" + Interlocked.Increment(ref nextItem), ["summary"] = new JArray() });
            switch (answer.Kind)
            {
                case PlainAnswer.AnswerKind.ToolCall:
                    var callId = "call_" + Interlocked.Increment(ref nextCall);
                    output.Add(new JObject
                    {
                        ["type"] = "function_call",
                        ["id"] = "fc_" + Interlocked.Increment(ref nextItem),
                        ["call_id"] = callId,
                        ["name"] = answer.ToolName,
                        ["arguments"] = answer.Arguments.ToString(Newtonsoft.Json.Formatting.None),
                        ["status"] = "completed",
                    });
                    summary += " (" + callId + ")";
                    break;
                case PlainAnswer.AnswerKind.Refusal:
                    output.Add(Message(new JObject { ["type"] = "refusal", ["refusal"] = answer.Text }));
                    break;
                default:
                    output.Add(Message(new JObject { ["type"] = "output_text", ["text"] = answer.Text, ["annotations"] = new JArray() }));
                    break;
            }

            var id = "resp_" + Interlocked.Increment(ref nextResponse);
            // store defaults to true, as in the real service.
            if ((bool?)body["store"] ?? true)
                lock (gate)
                    store[id] = new Stored
                    {
                        PreviousId = string.IsNullOrEmpty(previousId) ? null : previousId,
                        Items = input.Concat(output.OfType<JObject>().Select(o => (JObject)o.DeepClone())).ToList(),
                    };

            var inputTokens = PlainModel.Tokens(requestChars);
            var outputTokens = PlainModel.Tokens(output.ToString(Newtonsoft.Json.Formatting.None).Length);
            var reply = new JObject
            {
                ["id"] = id,
                ["object"] = "response",
                ["created_at"] = Wire.Now(),
                ["status"] = "completed",
                ["error"] = null,
                ["incomplete_details"] = null,
                ["instructions"] = body["instructions"]?.DeepClone(),
                ["max_output_tokens"] = body["max_output_tokens"]?.DeepClone(),
                ["model"] = (string)body["model"],
                ["output"] = output,
                ["parallel_tool_calls"] = body["parallel_tool_calls"]?.DeepClone() ?? true,
                ["previous_response_id"] = string.IsNullOrEmpty(previousId) ? null : previousId,
                ["reasoning"] = new JObject { ["effort"] = body["reasoning"]?["effort"]?.DeepClone(), ["summary"] = null },
                ["store"] = (bool?)body["store"] ?? true,
                ["text"] = new JObject { ["format"] = new JObject { ["type"] = "text" } },
                ["tool_choice"] = body["tool_choice"]?.DeepClone() ?? "auto",
                ["tools"] = body["tools"]?.DeepClone() ?? new JArray(),
                ["truncation"] = "disabled",
                ["usage"] = new JObject
                {
                    ["input_tokens"] = inputTokens,
                    ["input_tokens_details"] = new JObject { ["cached_tokens"] = 0 },
                    ["output_tokens"] = outputTokens,
                    ["output_tokens_details"] = new JObject { ["reasoning_tokens"] = 0 },
                    ["total_tokens"] = inputTokens + outputTokens,
                },
                ["metadata"] = new JObject(),
            };
            var result = Reply.Json(200, reply, id + " · " + summary);
            result.Headers.Add(("x-request-id", "req_" + Interlocked.Increment(ref nextRequest)));
            return result;
        }

        JObject Message(JObject part) => new JObject
        {
            ["type"] = "message",
            ["id"] = "msg_" + Interlocked.Increment(ref nextItem),
            ["status"] = "completed",
            ["role"] = "assistant",
            ["content"] = new JArray { part },
        };
    }
}
