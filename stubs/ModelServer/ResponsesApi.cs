// A plain stand-in for the language-model services, not a model: POST /v1/responses in the shape of
// the OpenAI Responses API. Responses are kept in memory by id, so a request with
// previous_response_id continues the stored conversation; the answer is computed by PlainModel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    internal sealed class ResponsesApi
    {
        /// <summary>One stored response: the items of its request's input, then its output items.</summary>
        sealed class Stored
        {
            public string PreviousId;
            public List<JObject> Items;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Stored> store = new Dictionary<string, Stored>();
        int nextResponse, nextCall;

        public Reply Handle(HttpRequest request)
        {
            var auth = request.Headers["Authorization"] ?? "";
            var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            if (key.Length == 0)
                return Error(401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", "invalid_api_key");
            // Any other non-empty key is accepted, while the real service rejects keys it did not
            // issue.
            if (key.StartsWith("invalid", StringComparison.OrdinalIgnoreCase))
                return Error(401, "Incorrect API key provided.", "invalid_api_key");
            var body = request.Body;
            if (body == null) return Error(400, "We could not parse the JSON body of your request.", null);

            // The conversation so far: the stored chain, oldest first, then this request's input.
            var previousId = (string)body["previous_response_id"];
            var history = new List<JObject>();
            if (!string.IsNullOrEmpty(previousId))
            {
                lock (gate)
                {
                    if (!store.ContainsKey(previousId))
                        return Error(400, "Previous response with id '" + previousId + "' not found.", "previous_response_not_found");
                    var chain = new List<Stored>();
                    for (var id = previousId; id != null && store.TryGetValue(id, out var s); id = s.PreviousId) chain.Add(s);
                    chain.Reverse();
                    foreach (var s in chain) history.AddRange(s.Items);
                }
            }
            var input = NormaliseInput(body["input"]);
            // The model and instructions fields are never read, though the real service rejects a
            // request with no model.
            var answer = PlainModel.Decide(Gather(body, history.Concat(input)));
            return Answer(answer, input, previousId);
        }

        /// <summary>An error body in this API's shape: {"error":{"message","type","param","code"}}.</summary>
        static Reply Error(int status, string message, string code) => Reply.Json(status, new JObject
        {
            ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error", ["param"] = null, ["code"] = code },
        }, (code ?? "invalid_request_error") + ": " + message);

        static List<JObject> NormaliseInput(JToken input)
        {
            if (input == null || input.Type == JTokenType.Null) return new List<JObject>();
            if (input.Type == JTokenType.String) return new List<JObject> { new JObject { ["type"] = "message", ["role"] = "user", ["content"] = (string)input } };
            return input.OfType<JObject>().ToList();
        }

        static string TextOfContent(JToken content) => PlainModel.TextOf(content, "input_text", "output_text");

        static void AddImages(ConversationFacts facts, JToken parts)
        {
            foreach (var part in (parts as JArray ?? new JArray()).OfType<JObject>())
                if ((string)part["type"] == "input_image" && (string)part["image_url"] is string url && url.StartsWith("data:"))
                    facts.ImageSizes.Add(PlainModel.Base64Length(url));
        }

        static ConversationFacts Gather(JObject body, IEnumerable<JObject> conversation)
        {
            var facts = new ConversationFacts();
            if (body["tools"] is JArray tools)
                foreach (var tool in tools.OfType<JObject>())
                    if ((string)tool["type"] == "function" && (string)tool["name"] is string name) facts.OfferedTools.Add(name);

            var seenGoal = false;
            foreach (var item in conversation)
            {
                switch ((string)item["type"])
                {
                    case null:
                    case "message":
                        if ((string)item["role"] != "user") break;
                        var text = TextOfContent(item["content"]);
                        if (!seenGoal)
                        {
                            // The first user message is the goal; images in it are not tool results.
                            seenGoal = true;
                            facts.Goal = text;
                        }
                        else AddImages(facts, item["content"]);
                        if (text.Trim().Length > 0) facts.LastUserText = text;
                        break;
                    case "function_call":
                        facts.CallsMade++;
                        break;
                    case "function_call_output":
                        // The output carries no error flag; the provider marks errors with a prefix.
                        var output = item["output"];
                        facts.LastResultText = TextOfContent(output);
                        AddImages(facts, output);
                        break;
                }
            }
            return facts;
        }

        Reply Answer(PlainAnswer answer, List<JObject> input, string previousId)
        {
            var output = new JArray();
            var summary = answer.Describe();
            switch (answer.Kind)
            {
                case PlainAnswer.AnswerKind.ToolCall:
                    var callId = "call_" + Interlocked.Increment(ref nextCall);
                    output.Add(new JObject
                    {
                        ["type"] = "function_call",
                        ["call_id"] = callId,
                        ["name"] = answer.ToolName,
                        ["arguments"] = answer.Arguments.ToString(Newtonsoft.Json.Formatting.None),
                    });
                    summary += " (" + callId + ")";
                    break;
                case PlainAnswer.AnswerKind.Refusal:
                    output.Add(Message(new JObject { ["type"] = "refusal", ["refusal"] = answer.Text }));
                    break;
                default:
                    output.Add(Message(new JObject { ["type"] = "output_text", ["text"] = answer.Text }));
                    break;
            }

            var id = "resp_" + Interlocked.Increment(ref nextResponse);
            // Every response is stored, whatever the request's store field says; the real service
            // keeps none when store is false, so a later previous_response_id pointing to it would
            // fail there but succeed here.
            lock (gate)
                store[id] = new Stored
                {
                    PreviousId = string.IsNullOrEmpty(previousId) ? null : previousId,
                    Items = input.Concat(output.OfType<JObject>()).ToList(),
                };

            // The reply lacks fields the real one has, such as created_at, model and usage.
            var reply = new JObject { ["id"] = id, ["object"] = "response", ["status"] = "completed", ["output"] = output };
            return Reply.Json(200, reply, id + " · " + summary);
        }

        static JObject Message(JObject part) => new JObject
        {
            ["type"] = "message",
            ["role"] = "assistant",
            ["content"] = new JArray { part },
        };
    }
}
