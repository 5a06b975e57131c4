/*
 * Turns JSON text into plain .NET values. Parse reads the document and Plain recurses through it,
 * so nested objects become Dictionary<string, object> and arrays become object[], with the same
 * conversion at every depth.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace DalteNor.Launcher
{
    internal static class Json
    {
        public static object Parse(string json)
        {
            // All conversion happens inside this using, because the JsonElement values stop being
            // valid once the document is disposed.
            using var document = JsonDocument.Parse(json);
            return Plain(document.RootElement);
        }

        // Objects become dictionaries, arrays object arrays, and whole numbers stay whole.
        private static object Plain(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return element.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value));
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(Plain).ToArray();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // TryGetInt64 fails for fractional or out-of-range numbers: 42 gives long 42
                    // and 2.5 gives double 2.5.
                    return element.TryGetInt64(out long whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                // JSON null lands here.
                default:
                    return null;
            }
        }
    }
}
