using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.Agents.Mcp
{
    /// <summary>
    /// A tool's reply, shaped like an MCP tool result: a list of content items, each either
    /// <c>{type: "text", text}</c> or <c>{type: "image", data, mimeType}</c> with base64 data,
    /// plus an error flag.
    /// </summary>
    public class ToolResult
    {
        /// <summary>
        /// The content items in the order they were added. Kept as raw JSON so each provider can
        /// translate the MCP item shape into its own API's blocks.
        /// </summary>
        public JArray Content { get; } = new JArray();

        /// <summary>True when the tool failed; the text then says why.</summary>
        public bool IsError { get; private set; }

        /// <summary>
        /// The text of the first text item, or an empty string when there is none. Callers parse
        /// it as JSON or hand it on as a message, so it is never null.
        /// </summary>
        public string FirstText
        {
            get
            {
                foreach (var item in Content)
                    if ((string)item["type"] == "text") return (string)item["text"] ?? "";
                return "";
            }
        }

        /// <summary>A successful reply made of one text item.</summary>
        public static ToolResult Text(string text) => new ToolResult().AddText(text);

        /// <summary>A failed reply whose only text is the message.</summary>
        public static ToolResult Error(string message)
        {
            var result = new ToolResult().AddText(message);
            result.IsError = true;
            return result;
        }

        /// <summary>
        /// A successful reply whose text is the JSON, written compactly so that the Lua runner can
        /// parse it back and a model reads no padding.
        /// </summary>
        public static ToolResult Json(JToken json) =>
            new ToolResult().AddText(json != null ? json.ToString(Formatting.None) : "null");

        /// <summary>Appends an image item (base64-encoded) and returns this result for chaining.</summary>
        public ToolResult AddImage(byte[] data, string mimeType)
        {
            Content.Add(new JObject
            {
                ["type"] = "image",
                ["data"] = Convert.ToBase64String(data ?? Array.Empty<byte>()),
                ["mimeType"] = mimeType
            });
            return this;
        }

        /// <summary>Appends a text item and returns this result for chaining.</summary>
        public ToolResult AddText(string text)
        {
            Content.Add(new JObject { ["type"] = "text", ["text"] = text ?? "" });
            return this;
        }
    }
}
