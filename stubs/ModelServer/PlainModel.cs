// A plain stand-in for the language-model services, not a model: the "model" here only reads the
// request and computes its answer from it, by the fixed rules below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    /// <summary>
    /// What the stand-in needs to know about one conversation, gathered by each API's reader from its
    /// own request shape.
    /// </summary>
    public sealed class ConversationFacts
    {
        /// <summary>The text of the first user message: the goal (or the one-off question).</summary>
        public string Goal = "";

        /// <summary>The text of the last user message that had any text (the question when no tools are offered).</summary>
        public string LastUserText = "";

        /// <summary>Names of the tools offered in this request; empty when none are.</summary>
        public readonly HashSet<string> OfferedTools = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How many tool calls the assistant already made in this conversation.</summary>
        public int CallsMade;

        /// <summary>The text of the last tool result sent, or null when there was none.</summary>
        public string LastResultText;

        /// <summary>Whether the last tool result was flagged as an error.</summary>
        public bool LastResultIsError;

        /// <summary>Sizes (base64 characters) of the images sent after the goal, in order.</summary>
        public readonly List<int> ImageSizes = new List<int>();
    }

    /// <summary>The stand-in's answer for one turn.</summary>
    public sealed class PlainAnswer
    {
        public enum AnswerKind { ToolCall, Text, Refusal }

        public AnswerKind Kind;
        public string ToolName;
        public JObject Arguments;
        public string Text;

        /// <summary>One short description, for the request log line.</summary>
        public string Describe() => Kind switch
        {
            AnswerKind.ToolCall => "tool call " + ToolName + " " + Arguments.ToString(Formatting.None),
            AnswerKind.Refusal => "refusal: " + PlainModel.Shorten(Text, 80),
            _ => "text: " + PlainModel.Shorten(Text, 80),
        };
    }

    /// <summary>
    /// The rules of the stand-in. The goal may hold lines <c>call TOOL {json}</c> (JSON optional) and
    /// <c>refuse [reason]</c>. Each turn answers with the next step not yet done, where call steps whose
    /// tool is not offered are skipped and the steps done are counted from the tool calls already in
    /// the conversation. With no step left the answer is a text: the last tool result quoted, or one
    /// made from the goal, or, when no tools are offered at all, from the question.
    /// </summary>
    public static class PlainModel
    {
        /// <summary>How much of a tool result is quoted in the final text.</summary>
        public const int QuoteLimit = 300;

        static readonly Regex CallLine = new Regex(@"^call\s+([A-Za-z0-9_\-\.:]+)\s*(.*)$", RegexOptions.IgnoreCase);
        static readonly Regex RefuseLine = new Regex(@"^refuse(?:\s+(.*))?$", RegexOptions.IgnoreCase);

        sealed class Step
        {
            public bool Refuse;
            public string Tool;
            public JObject Args;
            public string Reason;
        }

        static List<Step> ParseSteps(string goal)
        {
            var steps = new List<Step>();
            foreach (var raw in (goal ?? "").Split('\n'))
            {
                var line = raw.Trim();
                var call = CallLine.Match(line);
                if (call.Success)
                {
                    steps.Add(new Step { Tool = call.Groups[1].Value, Args = ParseArgs(call.Groups[2].Value) });
                    continue;
                }
                var refuse = RefuseLine.Match(line);
                if (refuse.Success)
                    steps.Add(new Step { Refuse = true, Reason = refuse.Groups[1].Success ? refuse.Groups[1].Value.Trim() : "" });
            }
            return steps;
        }

        static JObject ParseArgs(string text)
        {
            text = text.Trim();
            if (text.Length == 0) return new JObject();
            // Arguments that are not a JSON object become {}, so a typo in a goal still yields a call
            // the tool itself can reject.
            try { return JToken.Parse(text) as JObject ?? new JObject(); }
            catch (JsonException) { return new JObject(); }
        }

        /// <summary>Computes the answer for one turn from the facts of the conversation.</summary>
        public static PlainAnswer Decide(ConversationFacts facts)
        {
            // A call whose tool is not offered is skipped; refuse steps always stay.
            var steps = ParseSteps(facts.Goal).Where(s => s.Refuse || facts.OfferedTools.Contains(s.Tool)).ToList();
            var done = 0;
            foreach (var step in steps)
            {
                if (step.Refuse)
                    return new PlainAnswer
                    {
                        Kind = PlainAnswer.AnswerKind.Refusal,
                        Text = step.Reason.Length > 0 ? step.Reason : "The stand-in model declines this request (the goal says 'refuse').",
                    };
                if (done < facts.CallsMade) { done++; continue; }
                return new PlainAnswer { Kind = PlainAnswer.AnswerKind.ToolCall, ToolName = step.Tool, Arguments = (JObject)step.Args.DeepClone() };
            }
            return new PlainAnswer { Kind = PlainAnswer.AnswerKind.Text, Text = FinalText(facts) };
        }

        static string FinalText(ConversationFacts facts)
        {
            string text;
            if (facts.LastResultText != null)
                text = "Done. Last result" + (facts.LastResultIsError ? " (error)" : "") + ": " + Shorten(facts.LastResultText, QuoteLimit);
            else if (facts.OfferedTools.Count == 0)
                text = "You asked: " + Shorten(FirstLine(facts.LastUserText.Length > 0 ? facts.LastUserText : facts.Goal), 200);
            else
                text = "Done. Goal: " + Shorten(FirstLine(facts.Goal), 200);
            foreach (var size in facts.ImageSizes.Take(3))
                text += " [image received (" + size + " bytes base64)]";
            if (facts.ImageSizes.Count > 3) text += " [and " + (facts.ImageSizes.Count - 3) + " more images]";
            return text;
        }

        static string FirstLine(string s)
        {
            foreach (var line in (s ?? "").Split('\n'))
                if (line.Trim().Length > 0) return line.Trim();
            return "";
        }

        /// <summary>Folds whitespace to single spaces and cuts to <paramref name="max"/> characters plus an ellipsis.</summary>
        public static string Shorten(string s, int max)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>A message's text: the string itself, or the text of its parts of these types, a line each.</summary>
        public static string TextOf(JToken content, params string[] partTypes)
        {
            if (content == null || content.Type == JTokenType.Null) return "";
            if (content.Type == JTokenType.String) return (string)content;
            return string.Join("\n", (content as JArray ?? new JArray()).OfType<JObject>()
                .Where(p => partTypes.Contains((string)p["type"])).Select(p => (string)p["text"]));
        }

        /// <summary>The number of base64 characters in a data URL or a raw base64 string.</summary>
        public static int Base64Length(string dataOrUrl)
        {
            if (string.IsNullOrEmpty(dataOrUrl)) return 0;
            var comma = dataOrUrl.StartsWith("data:", StringComparison.Ordinal) ? dataOrUrl.IndexOf(',') : -1;
            return comma >= 0 ? dataOrUrl.Length - comma - 1 : dataOrUrl.Length;
        }
    }
}
