/*
 * Each property builds a new Bitmap from an embedded resource named "DalmeTo.Resources." plus the
 * property's name plus ".png". The image is read again on every access, so two reads give two
 * separate Bitmap objects.
 */
using System.Drawing;

namespace DalmeTo.Properties
{
    /// <summary>
    /// The status images, embedded in the program as PNG files from src/Resources and read as
    /// Bitmaps.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The name must match an embedded resource exactly. A name that matches none gives
        /// GetManifestResourceStream nothing to return.
        /// </summary>
        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("DalmeTo.Resources." + name + ".png"));
        }

        internal static Bitmap grey16 => Load("grey16");
        internal static Bitmap blue1 => Load("blue1");
        internal static Bitmap blue2 => Load("blue2");
        internal static Bitmap blue3 => Load("blue3");
        internal static Bitmap blue4 => Load("blue4");
        internal static Bitmap blue5 => Load("blue5");
        internal static Bitmap blue6 => Load("blue6");
        internal static Bitmap blue7 => Load("blue7");
        internal static Bitmap blue8 => Load("blue8");
        internal static Bitmap blue9 => Load("blue9");
        internal static Bitmap blue10 => Load("blue10");
        internal static Bitmap blue11 => Load("blue11");
        internal static Bitmap blue12 => Load("blue12");
        internal static Bitmap blue13 => Load("blue13");
        internal static Bitmap blue14 => Load("blue14");
        internal static Bitmap blue15 => Load("blue15");
        internal static Bitmap blue16 => Load("blue16");
        internal static Bitmap red16 => Load("red16");
        internal static Bitmap green16 => Load("green16");
    }
}
