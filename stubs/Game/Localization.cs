// Stand-in for the game's localization: the live translation table ($tokens to text), a cache of localized strings, the selected language, and the Localize component on UI texts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // The game's own words per language (a few; the rest is not stood in). Missing words fall back to English.
    static readonly Dictionary<string, Dictionary<string, string>> s_languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = new Dictionary<string, string>
        {
            ["menu_settings"] = "Settings", ["menu_start"] = "Start game", ["menu_continue"] = "Continue", ["menu_logout"] = "Logout",
            ["msg_inuse"] = "Someone else is using this", ["piece_tombstone"] = "Tombstone", ["piece_chest_wood"] = "Chest",
            ["error_connectfailed"] = "Connection failed",
            ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_resin"] = "Resin", ["item_coins"] = "Coins",
        },
        ["German"] = new Dictionary<string, string>
        {
            ["menu_settings"] = "Einstellungen", ["menu_start"] = "Spiel starten", ["menu_continue"] = "Weiter", ["menu_logout"] = "Abmelden",
            ["msg_inuse"] = "Wird gerade benutzt", ["piece_tombstone"] = "Grabstein", ["piece_chest_wood"] = "Truhe",
            ["error_connectfailed"] = "Verbindung fehlgeschlagen",
            ["item_wood"] = "Holz", ["item_stone"] = "Stein", ["item_resin"] = "Harz", ["item_coins"] = "Münzen",
        },
    };

    static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public Cache m_cache = new Cache();
    string m_language = "English";

    Localization()
    {
        Rebuild("English");
    }

    // Switches the language: the table is rebuilt from that language's words, so words added by others are gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetLanguage(string language)
    {
        bool known = s_languages.ContainsKey(language);
        Rebuild(language);
        foreach (Localize text in UnityEngine.Object.FindObjectsOfType<Localize>(true)) text.RefreshLocalization();
        return known;
    }

    void Rebuild(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (var pair in s_languages["English"]) m_translations[pair.Key] = pair.Value;
        if (s_languages.TryGetValue(language, out var words))
            foreach (var pair in words) m_translations[pair.Key] = pair.Value;
        m_cache.EvictAll();
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value)
    {
        m_translations[key.TrimStart('$')] = value;
        m_cache.EvictAll();
    }

    // Replaces each $token by its text; an unknown token stays as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (m_cache.TryGet(text, out string done)) return done;
        string result = s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        m_cache.Put(text, result);
        return result;
    }

    // Localized strings by their source text.
    public sealed class Cache
    {
        readonly Dictionary<string, string> m_entries = new Dictionary<string, string>();
        public void EvictAll() => m_entries.Clear();
        internal bool TryGet(string key, out string value) => m_entries.TryGetValue(key, out value);
        internal void Put(string key, string value) => m_entries[key] = value;
    }
}

// On a UI text: shows its $token text in the selected language, again after every language switch.
public partial class Localize : MonoBehaviour
{
    string m_key;

    public void Awake()
    {
        Text text = GetComponent<Text>();
        if (text == null) return;
        m_key = text.text;
        RefreshLocalization();
    }

    public void RefreshLocalization()
    {
        Text text = GetComponent<Text>();
        if (text != null && m_key != null) text.text = Localization.instance.Localize(m_key);
    }
}
