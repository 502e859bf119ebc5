/*
 * Loads embedded assembly resources by manifest name as a stream, then reads one as UTF-8 text,
 * parses it as loose XAML or decodes it as the application icon. A missing name throws
 * FileNotFoundException rather than returning null.
 */
using System.IO;
using System.Text;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EdgeManager
{
    /// <summary>Ressources incorporées à l'exécutable, nommées d'après leur fichier.</summary>
    public static class Res
    {
        private static Stream Open(string name)
        {
            var s = typeof(Res).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("Ressource introuvable : " + name);
            return s;
        }

        public static string Text(string name)
        {
            using (var reader = new StreamReader(Open(name), Encoding.UTF8)) return reader.ReadToEnd();
        }

        /// <summary>Charge un fichier XAML libre (fenêtre ou dictionnaire de ressources).</summary>
        public static object Xaml(string name)
        {
            using (var s = Open(name)) return XamlReader.Load(s);
        }

        public static ImageSource Icon()
        {
            // OnLoad decodes the image fully before the stream is disposed at the end of the using
            // block.
            using (var s = Open("EdgeManager.ico"))
                return BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }
}
