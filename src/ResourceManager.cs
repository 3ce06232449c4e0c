/*
 * Configures the shared resource manager from application settings, picking the language from the
 * configured default. It loads the settings and strings XML from a repair subfolder when the
 * settings file exists there, otherwise from the working directory.
 */
using valrorel.Properties;
using System.IO;
using appupdatercommon.utilities;

namespace valrorel
{
    public class ResourceManager : appupdatercommon.utilities.ResourceManager
    {

        public ResourceManager ()
        {
            DefaultLanguage = Settings.Default.Language;
            Language = GetLanguage (DefaultLanguage, true, "LangIDsWithMELDANIXLangs.properties");
            string dir = "";
            if (File.Exists("repair/settings_valrorel.xml")) dir = "repair/";
            Initialize (Logger.Instance,
                        Settings.Default.Customer,
                        Settings.Default.Variant,
                        dir + "settings_valrorel.xml",
                        dir + "strings_valrorel.xml",
                        Language);
        }
    }
}
