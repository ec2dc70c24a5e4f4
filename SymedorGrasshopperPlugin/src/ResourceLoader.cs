using System;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Symedor.GrasshopperPlugin
{
    public static class ResourceLoader
    {
        /// <summary>
        /// The image embedded in this assembly whose manifest resource name ends with fileName, or
        /// null.
        /// </summary>
        public static Bitmap LoadBitmap(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetManifestResourceNames().FirstOrDefault(o => o.EndsWith(fileName, StringComparison.Ordinal));
            if (name == null)
            {
                return null;
            }
            // The bitmap reads from its stream for its whole life, so the stream stays open.
            return new Bitmap(assembly.GetManifestResourceStream(name));
        }
    }
}
