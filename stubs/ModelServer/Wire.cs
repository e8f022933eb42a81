// A plain stand-in for the language-model services, not a model: helpers shared by the two API
// shapes (reading JSON bodies as sent, checking images as the real services do).
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    internal static class Wire
    {
        /// <summary>
        /// Parses a request body as a JSON object. Dates are left as strings, so tool arguments come
        /// back exactly as they were sent. Returns null and an error message when it is not one.
        /// </summary>
        public static JObject ParseObject(string text, out string error)
        {
            error = null;
            try
            {
                using var reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None };
                var token = JToken.ReadFrom(reader);
                // Anything after the first value makes the body malformed too.
                if (reader.Read() && reader.TokenType != JsonToken.Comment) { error = "unexpected content after the JSON value"; return null; }
                if (token is JObject obj) return obj;
                error = "the body must be a JSON object, not " + token.Type.ToString().ToLowerInvariant();
                return null;
            }
            catch (JsonException ex) { error = ex.Message; return null; }
        }

        /// <summary>The media types both services take for images.</summary>
        public static bool IsImageMediaType(string mediaType) =>
            mediaType == "image/jpeg" || mediaType == "image/png" || mediaType == "image/gif" || mediaType == "image/webp";

        /// <summary>
        /// Checks base64 image data the way the real services do: it must decode, and its first bytes
        /// must match the media type it was sent with. Returns null when it is fine, else the problem.
        /// </summary>
        public static string CheckImage(string mediaType, string base64)
        {
            if (!IsImageMediaType(mediaType)) return "the image media type must be one of image/jpeg, image/png, image/gif, image/webp, not '" + mediaType + "'";
            if (string.IsNullOrEmpty(base64)) return "the image data is empty";
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64); }
            catch (FormatException) { return "the image data is not valid base64"; }
            var actual = Sniff(bytes);
            if (actual == null) return "the image data is not a JPEG, PNG, GIF or WebP image";
            if (actual != mediaType) return "the image was specified using the " + mediaType + " media type, but the image appears to be a " + actual + " image";
            return null;
        }

        static string Sniff(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length >= 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return "image/png";
            if (b.Length >= 4 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8') return "image/gif";
            if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "image/webp";
            return null;
        }

        /// <summary>Seconds since the Unix epoch, for created_at fields.</summary>
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
