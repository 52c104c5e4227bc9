// Stand-in for Jotunn's LocalizationManager: each mod's translations, kept in the game's Localization for the selected language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public const string DefaultLanguage = "English";
        static LocalizationManager instance;
        readonly Dictionary<Assembly, CustomLocalization> localizations = new Dictionary<Assembly, CustomLocalization>();

        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        // The calling mod's own localization, made on first use.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!localizations.TryGetValue(mod, out CustomLocalization localization))
                localizations[mod] = localization = new CustomLocalization(mod.GetName().Name);
            return localization;
        }

        // A new word reaches the game when it is for the selected language, or English while no mod has it in the selected one.
        internal void Offer(string language, string key, string text)
        {
            Localization game = Localization.instance;
            string selected = game.GetSelectedLanguage();
            if (string.Equals(language, selected, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(language, DefaultLanguage, StringComparison.OrdinalIgnoreCase) && !localizations.Values.Any(l => l.TryTranslate(selected, key, out _))))
                game.AddWord(key, text);
        }

        // After a language switch the game's table holds only its own words: every mod's words go in again, English first.
        internal void Apply()
        {
            Localization game = Localization.instance;
            string selected = game.GetSelectedLanguage();
            foreach (string language in new[] { DefaultLanguage, selected }.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (CustomLocalization localization in localizations.Values)
                    foreach (KeyValuePair<string, string> word in localization.GetTranslations(language))
                        game.AddWord(word.Key, word.Value);
        }
    }
}
