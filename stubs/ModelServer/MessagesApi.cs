// A plain stand-in for the language-model services, not a model: POST /v1/messages in the shape of
// the Anthropic Messages API. The whole conversation comes with every request, so nothing is stored;
// the answer is computed from it by PlainModel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    internal sealed class MessagesApi
    {
        int nextMessage, nextToolUse;

        public Reply Handle(HttpRequest request)
        {
            // The anthropic-version header, which the real service requires, is not checked here.
            var key = request.Headers["x-api-key"];
            if (string.IsNullOrWhiteSpace(key)) return Error(401, "authentication_error", "x-api-key header is required");
            // Any other non-empty key is accepted, unlike the real service, which rejects keys it
            // did not issue.
            if (key.Trim().StartsWith("invalid", StringComparison.OrdinalIgnoreCase)) return Error(401, "authentication_error", "invalid x-api-key");
            if (request.Body == null) return Error(400, "invalid_request_error", "There was an error parsing the body of your request: it is not a JSON object");
            // The model, max_tokens and system fields are never read, though the real service
            // rejects a request with no model or max_tokens.
            return Answer(PlainModel.Decide(Gather(request.Body)));
        }

        /// <summary>An error body in this API's shape: {"type":"error","error":{"type","message"}}.</summary>
        static Reply Error(int status, string type, string message) => Reply.Json(status, new JObject
        {
            ["type"] = "error",
            ["error"] = new JObject { ["type"] = type, ["message"] = message },
        }, type + ": " + message);

        static IEnumerable<JObject> Blocks(JToken message) => (message["content"] as JArray ?? new JArray()).OfType<JObject>();

        static string TextOf(JToken content) => PlainModel.TextOf(content, "text");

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

        Reply Answer(PlainAnswer answer)
        {
            var content = new JArray();
            var summary = answer.Describe();
            // The reply carries no model or usage fields, which real replies include.
            var reply = new JObject
            {
                ["id"] = "msg_" + Interlocked.Increment(ref nextMessage),
                ["type"] = "message",
                ["role"] = "assistant",
                ["content"] = content,
            };
            switch (answer.Kind)
            {
                case PlainAnswer.AnswerKind.ToolCall:
                    var id = "toolu_" + Interlocked.Increment(ref nextToolUse);
                    content.Add(new JObject { ["type"] = "tool_use", ["id"] = id, ["name"] = answer.ToolName, ["input"] = answer.Arguments });
                    reply["stop_reason"] = "tool_use";
                    summary += " (" + id + ")";
                    break;
                case PlainAnswer.AnswerKind.Refusal:
                    // The real service answers a refusal with 200, no content, and the reason in stop_details.
                    reply["stop_reason"] = "refusal";
                    reply["stop_details"] = new JObject { ["type"] = "refusal", ["explanation"] = answer.Text };
                    break;
                default:
                    content.Add(new JObject { ["type"] = "text", ["text"] = answer.Text });
                    reply["stop_reason"] = "end_turn";
                    break;
            }
            return Reply.Json(200, reply, (string)reply["stop_reason"] + " · " + summary);
        }
    }
}
