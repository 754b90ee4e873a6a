using System.Drawing;

namespace cyrolor.Helpers
{
    /// <summary>
    /// Loads icons embedded under cyrolor.Resources, the same names every other icon getter uses.
    /// </summary>
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// A missing resource gives null rather than an exception, like the other icon getters.
        /// </summary>
        public static Bitmap GetBitmap(string fileName)
        {
            var stream = typeof(EmbeddedResourceHelper).Assembly.GetManifestResourceStream("cyrolor.Resources." + fileName);
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
