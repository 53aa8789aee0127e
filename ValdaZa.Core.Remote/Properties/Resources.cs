/*
 * Serves the image named "file" from this assembly's embedded Properties.Resources set; each read
 * of the property fetches it through the ResourceManager and casts it to Bitmap.
 */
using System.Drawing;
using System.Resources;

namespace ValdaZa.Core.Remote.Properties
{
    /// <summary>
    /// The program's images (Properties/Resources.resx).
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager("ValdaZa.Core.Remote.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap file
        {
            get { return (Bitmap)_resourceManager.GetObject("file"); }
        }
    }
}
