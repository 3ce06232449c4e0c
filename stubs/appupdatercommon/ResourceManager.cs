// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// settings and strings read from two XML files, the language chosen through a file of language IDs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using appupdatercommon.helpers;

namespace appupdatercommon.utilities
{
    public class ResourceManager
    {
        private const string OptimalLanguage = "Optimal";
        private const string FallbackLanguage = "en";
        private static readonly string[] RightToLeftLanguages = { "ar", "fa", "he", "ur" };
        private static string currentLanguage;

        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public string DefaultLanguage { get; set; }

        public string Language { get; set; }

        /// <summary>
        /// True when the language of the last initialized resources is written right to left.
        /// </summary>
        public static bool IsRTLLanguage
        {
            get { return currentLanguage != null && Array.IndexOf(RightToLeftLanguages, currentLanguage.Split('-')[0]) >= 0; }
        }

        /// <summary>
        /// For "Optimal", with useUserLanguage set, returns the language that langIdsFile gives for the user's
        /// language ID (lines "1033=en"), or "en" when it gives none. Otherwise returns defaultLanguage.
        /// </summary>
        public string GetLanguage(string defaultLanguage, bool useUserLanguage, string langIdsFile)
        {
            if (!useUserLanguage || defaultLanguage != OptimalLanguage)
            {
                return defaultLanguage;
            }
            string languageId = CultureInfo.CurrentUICulture.LCID.ToString(CultureInfo.InvariantCulture);
            if (File.Exists(langIdsFile))
            {
                foreach (string line in File.ReadAllLines(langIdsFile))
                {
                    string[] pair = line.Split('=');
                    if (pair.Length == 2 && pair[0].Trim() == languageId)
                    {
                        return pair[1].Trim();
                    }
                }
            }
            return FallbackLanguage;
        }

        /// <summary>
        /// Loads the settings and strings files. An entry with a customer, variant or language attribute is taken
        /// only when it equals the one given here, and a later entry of the same name replaces an earlier one.
        /// </summary>
        public void Initialize(Logger logger, string customer, string variant, string settingsFile, string stringsFile, string language)
        {
            currentLanguage = language;
            logger.Info("Language: " + language);
            Load(logger, settings, settingsFile, customer, variant, language);
            Load(logger, strings, stringsFile, customer, variant, language);
        }

        private static void Load(Logger logger, Dictionary<string, string> into, string file, string customer, string variant, string language)
        {
            if (!File.Exists(file))
            {
                logger.Error("Resource file not found: " + file);
                return;
            }
            foreach (XElement entry in XDocument.Load(file).Root.Elements())
            {
                if (Applies(entry, "customer", customer) && Applies(entry, "variant", variant) && Applies(entry, "language", language))
                {
                    into[(string)entry.Attribute("name")] = entry.Value;
                }
            }
        }

        private static bool Applies(XElement entry, string attribute, string value)
        {
            return ((string)entry.Attribute(attribute) ?? value) == value;
        }

        /// <summary>
        /// Returns the setting, or its own key when there is none.
        /// </summary>
        public string GetSetting(string key)
        {
            return Find(settings, key);
        }

        public bool GetSettingAsBool(string key)
        {
            bool value;
            return bool.TryParse(GetSetting(key), out value) && value;
        }

        /// <summary>
        /// Returns the string, or its own key when there is none.
        /// </summary>
        public string GetString(string key)
        {
            return Find(strings, key);
        }

        private static string Find(Dictionary<string, string> entries, string key)
        {
            string value;
            return entries.TryGetValue(key, out value) ? value : key;
        }
    }
}
