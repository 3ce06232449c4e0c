/*
 * Loads a font embedded as a manifest resource of this assembly and returns its family, or null
 * when the resource is absent or any step throws. The private constructor stops instances of this
 * class being created.
 */
using System;
using System.IO;
using System.Resources;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using appupdatercommon.interfaces;
using appupdatercommon.utilities;

namespace valrorel
{
    public class LookAndFeelManager : appupdatercommon.utilities.LookAndFeelManager
    {
        [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        private LookAndFeelManager ()
        {
        }

        public static FontFamily LoadCustomFont (string file)
        {
            PrivateFontCollection soFonts = new PrivateFontCollection();
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The resource name is the assembly name, a fixed folder prefix, then file, so
                // file is the name as it sits under that folder.
                Stream fontStream = asm.GetManifestResourceStream (asm.GetName().Name + ".resources.dell." + file);
                if (fontStream == null)
                    return null;
                
                byte[] fontdata = new byte[fontStream.Length];
                fontStream.Read(fontdata, 0, (int)fontStream.Length);
                fontStream.Close();
                unsafe
                {
                    uint dummy = 0;
                    // The array is pinned so that both the GDI registration and the private
                    // collection receive a stable pointer to the same font bytes.
                    fixed(byte* pFontData = fontdata)
                    {
                        AddFontMemResourceEx(new IntPtr (pFontData), (uint)fontdata.Length, IntPtr.Zero, ref dummy);
                        soFonts.AddMemoryFont(new IntPtr (pFontData), fontdata.Length);
                    }
                }
                // The collection is new for this call, so its last family comes from the font just
                // added.
                return soFonts.Families[soFonts.Families.Length-1];
            }
            catch (Exception)
            {}
            return null;
        }
    }
}
