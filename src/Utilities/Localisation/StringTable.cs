/*
 * Loads a JSON string table from Resources, grouped by language and then by key, and serves
 * lookups for the current language through static members. The first use of any static member
 * builds the single instance, loads the data and sets Language from the saved preference or the
 * system language. Setting Language resolves the name, falls back to English when needed, raises
 * LanguageChanged and saves the choice in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using MiniJSON;
using UnityEngine;

namespace Assets.Utilities.Localisation
{
    public class StringTable
    {
        private static StringTable _stringTable;

        private static string _languagePrefsKey = "selected_language";
        private static string _defaultLanguage = "English";
        /// <summary>
        /// Language name to (key to text).
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _data;
        /// <summary>
        /// Inner dictionary of the current language. It is null when neither the requested language
        /// nor the default exists, and Get then returns empty strings.
        /// </summary>
        private Dictionary<string, string> _languageBasedDataSet;

        private string _language;

        private StringTable()
        {
        }

        public static string Language
        {
            get { return Instance._language; }
            set
            {
                StringTable table = Instance;
                if (table._data == null)
                {
                    Debug.LogWarning("Stringtable missing!");
                    return;
                }

                // A bare "Portuguese" becomes "Portuguese,Brazilian"; other names pass through
                // unchanged.
                value = ExtendOrConvertIfNecessary(value);

                if (!table._data.ContainsKey(value))
                {
                    if (!table._data.ContainsKey(_defaultLanguage))
                    {
                        Debug.LogWarning("Using default Language (" + _defaultLanguage + ") missing!");
                        // With neither language present, the event is not raised and no preference
                        // is saved.
                        table._language = string.Empty;
                        table._languageBasedDataSet = null;
                        return;
                    }
                    Debug.LogWarning(value + " Language not found! Using default Language (" + _defaultLanguage + ")");
                    table._language = value = _defaultLanguage;
                }

                // Handlers of LanguageChanged run before the preference is saved, and Get already
                // returns text from the new set.
                table._languageBasedDataSet = table._data[table._language = value];
                LanguageChanged();
                // Skips the write and Save when the stored preference already matches.
                if (PlayerPrefs.HasKey(_languagePrefsKey) && table._language == PlayerPrefs.GetString(_languagePrefsKey))
                    return;
                PlayerPrefs.SetString(_languagePrefsKey, table._language);
                PlayerPrefs.Save();
            }
        }

        private static StringTable Instance
        {
            get
            {
                if (_stringTable == null)
                {
                    _stringTable = new StringTable();
                    _stringTable.Load();
                    // _stringTable is assigned before Language is set, because the setter reads
                    // Instance again; that inner call returns this object instead of building
                    // another. The first construction therefore already raises LanguageChanged.
                    Language = PlayerPrefs.HasKey(_languagePrefsKey)
                        ? PlayerPrefs.GetString(_languagePrefsKey)
                        : GetSystemLanguage();
                }
                return _stringTable;
            }
        }

        /// <summary>
        /// Starts with an empty handler, so LanguageChanged() can be invoked when no one has
        /// subscribed.
        /// </summary>
        public static event Action LanguageChanged = () => { };

        /// <summary>
        /// Returns an empty string for an unknown key, and also when no language set is active.
        /// </summary>
        public static string Get(string key)
        {
            StringTable table = Instance;
            if (table._languageBasedDataSet == null || !table._languageBasedDataSet.ContainsKey(key))
                return string.Empty;
            return table._languageBasedDataSet[key];
        }

        private void Load()
        {
            _data = new Dictionary<string, Dictionary<string, string>>();
            TextAsset text = Resources.Load<TextAsset>("Text/stringTable");
            // A missing or empty asset leaves _data empty, so the Language setter takes the
            // "default missing" branch.
            if (text == null || string.IsNullOrEmpty(text.text))
                return;

            // The JSON must be an object of languages whose values are objects of string entries,
            // e.g. {"English":{"title":"Puzzle"}}; any other shape fails a cast.
            var dictionary = (Dictionary<string, object>) Json.Deserialize(text.text);
            foreach (var dataBlock in dictionary)
            {
                var blockDictionary = _data[dataBlock.Key] = new Dictionary<string, string>();
                var languageBlock = (Dictionary<string, object>) dataBlock.Value;
                foreach (var entry in languageBlock)
                    blockDictionary[entry.Key] = (string) entry.Value;
            }
        }

        private static string GetSystemLanguage()
        {
            // Uses the SystemLanguage enum name, such as "English" or "Portuguese".
            return Application.systemLanguage.ToString();
        }

        /// <summary>
        /// A comma separates a main language from a variant, so "Portuguese,European" is kept as
        /// given.
        /// </summary>
        private static string ExtendOrConvertIfNecessary(string value)
        {
            string primaryLanguage = value, subLanguage = string.Empty;
            if (value.Contains(","))
            {
                string[] split = value.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);
                primaryLanguage = split[0];
                subLanguage = split[1];
            }

            if (primaryLanguage == "Portuguese" && string.IsNullOrEmpty(subLanguage))
                return "Portuguese,Brazilian";

            return value;
        }
    }
}
