// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// fonts and colours made from the text of the settings.
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;

namespace appupdatercommon.utilities
{
    public class LookAndFeelManager
    {
        protected LookAndFeelManager()
        {
        }

        /// <summary>
        /// Returns the installed font family of that name, or null when none is installed.
        /// </summary>
        public static FontFamily FindInstalledFontFamily(string name)
        {
            using (var fonts = new InstalledFontCollection())
            {
                foreach (FontFamily family in fonts.Families)
                {
                    if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return family;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Makes a font of the family at the size in points that sizeText gives, or at the default size when it gives none.
        /// </summary>
        public static Font CreateFont(FontFamily family, string sizeText)
        {
            float size;
            if (!float.TryParse(sizeText, NumberStyles.Float, CultureInfo.InvariantCulture, out size))
            {
                size = SystemFonts.DefaultFont.Size;
            }
            return new Font(family, size);
        }

        /// <summary>
        /// Reads "#RRGGBB" or a colour name; anything else gives Color.Empty, which leaves a control's own colour.
        /// </summary>
        public static Color ColorFromString(string text)
        {
            try
            {
                return ColorTranslator.FromHtml(text);
            }
            catch (Exception)
            {
                return Color.Empty;
            }
        }
    }
}
