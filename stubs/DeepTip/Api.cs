// Stand-in for the mod DeepTip (sollavex.deeptip): its Api, glossary tables, value providers and marked UI elements, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace DeepTip
{
    public static class Api
    {
        // culture -> key -> text
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Func<string>> values = new Dictionary<string, Func<string>>(StringComparer.Ordinal);

        // The language the tips are shown in (e.g. "de"); null when none is known. Set by the host.
        public static string Locale { get; set; }

        // Takes a glossary table (JSON) of one culture. Entries stand either in the root object or in its
        // "entries" / "terms" / "glossary" member, as an object of key -> text (or {"text": ...}) or as an array
        // of {"key": ..., "text": ...}. False when the text is no JSON or holds no entry.
        public static bool Register(string owner, string json, string culture)
        {
            var found = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using JsonDocument document = JsonDocument.Parse(json ?? "", new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                JsonElement table = document.RootElement;
                if (table.ValueKind == JsonValueKind.Object)
                    foreach (string name in new[] { "entries", "terms", "glossary" })
                        if (table.TryGetProperty(name, out JsonElement inner) && inner.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                        {
                            table = inner;
                            break;
                        }
                if (table.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty entry in table.EnumerateObject())
                        Add(found, entry.Name, entry.Value);
                else if (table.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement entry in table.EnumerateArray())
                        if (entry.ValueKind == JsonValueKind.Object && (entry.TryGetProperty("key", out JsonElement key) || entry.TryGetProperty("id", out key)))
                            Add(found, key.ToString(), entry);
            }
            catch (JsonException)
            {
                return false;
            }
            if (found.Count == 0) return false;
            string language = culture ?? "";
            if (!tables.TryGetValue(language, out Dictionary<string, string> known))
                tables[language] = known = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in found) known[pair.Key] = pair.Value;
            return true;
        }

        static void Add(Dictionary<string, string> found, string key, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.String) found[key] = value.GetString();
            else if (value.ValueKind == JsonValueKind.Object)
                foreach (string name in new[] { "text", "description", "tip" })
                    if (value.TryGetProperty(name, out JsonElement text) && text.ValueKind == JsonValueKind.String)
                    {
                        found[key] = text.GetString();
                        return;
                    }
        }

        // Provider of the placeholder {name} in the tables' texts.
        public static void SetValue(string name, Func<string> provider) { values[name] = provider; }

        public static bool Has(string key) { return key != null && tables.Values.Any(t => t.ContainsKey(key)); }

        // Lets the element carry the tip of the key (the last mark wins).
        public static void Mark(GameObject element, string key)
        {
            DeepTipMark mark = element.GetComponent<DeepTipMark>();
            if (mark == null) mark = element.AddComponent<DeepTipMark>();
            mark.Key = key;
        }

        // The tip text of the key in Locale (else English, else any culture) with its placeholders filled;
        // null when no table knows the key.
        public static string Text(string key)
        {
            string text = null;
            foreach (string culture in new[] { Locale ?? "en", "en" }.Concat(tables.Keys))
                if (tables.TryGetValue(culture, out Dictionary<string, string> table) && table.TryGetValue(key, out text)) break;
            if (text == null) return null;
            foreach (KeyValuePair<string, Func<string>> value in values)
                if (text.Contains("{" + value.Key + "}")) text = text.Replace("{" + value.Key + "}", value.Value?.Invoke() ?? "");
            return text;
        }
    }

    // The mark Api.Mark leaves on a UI element: the glossary key whose tip it shows.
    public class DeepTipMark : MonoBehaviour
    {
        public string Key;
    }
}
