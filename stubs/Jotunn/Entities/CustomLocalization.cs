// Stand-in for Jotunn's CustomLocalization: one mod's translations, by language and token, handed to the game's Localization.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> byLanguage = new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);

        internal CustomLocalization(string sourceMod) { SourceMod = sourceMod; }

        // Name of the assembly that asked for this localization.
        public string SourceMod { get; }

        internal IReadOnlyDictionary<string, string> GetTranslations(string language)
        {
            return byLanguage.TryGetValue(language, out Dictionary<string, string> words) ? words : new Dictionary<string, string>();
        }

        internal bool TryTranslate(string language, string token, out string translation)
        {
            translation = null;
            return byLanguage.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(token.TrimStart('$'), out translation);
        }

        // The token is the key without its leading '$'; the game learns the word at once when the language is in use.
        public void AddTranslation(in string language, in string token, string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token)) return;
            string key = token.TrimStart('$');
            if (!byLanguage.TryGetValue(language, out Dictionary<string, string> words))
                byLanguage[language] = words = new Dictionary<string, string>();
            words[key] = translation ?? "";
            LocalizationManager.Instance.Offer(language, key, translation ?? "");
        }
    }
}
