using System.Resources;
using System.Windows.Forms;

namespace ValdaZa.Core.Remote
{
    /// <summary>
    /// The program's string table (ECRemoteResource.resx).
    /// </summary>
    public static class ECRemoteResource
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager("ValdaZa.Core.Remote.ECRemoteResource", typeof(ECRemoteResource).Assembly);

        /// <summary>
        /// The text of the key, or the key itself when the table has none.
        /// </summary>
        public static string vGetResource(string key)
        {
            if (string.IsNullOrEmpty(key))
                return key;
            return _resourceManager.GetString(key) ?? key;
        }

        /// <summary>
        /// Gives every control whose Tag is a key the text of that key.
        /// </summary>
        public static void ReplaceResource(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                var key = control.Tag as string;
                if (!string.IsNullOrEmpty(key))
                    control.Text = vGetResource(key);
                ReplaceResource(control);
            }
        }
    }
}
