/*
 * Loads an image from disk; a missing file returns null silently, and a file that fails to load is
 * logged and also returns null.
 */
using System;
using System.IO;
using System.Drawing;

namespace valrorel
{
    public class ImageUtil
    {
        public static Image LoadImageFromFile (string file)
        {
            if (!File.Exists (file))
                return null;

            try
            {
                return Image.FromFile (file);
            }
            catch (Exception e)
            {
                Program.LogGlobalException ("Error loading image resource: ", e);
            }
            return null;
        }
    }
}
