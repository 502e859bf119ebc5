/*
 * Reads the current user's https UserChoice ProgId and reports whether it names Edge; any registry
 * failure counts as not Edge.
 */
using Microsoft.Win32;

namespace EdgeManager
{
    /// <summary>Navigateur par défaut de l'utilisateur, d'après son choix pour les liens https.</summary>
    public static class DefaultBrowser
    {
        public static bool IsEdge()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
                {
                    var progId = key == null ? null : key.GetValue("ProgId") as string;
                    // Prefix match ignoring case; a missing key or value gives false.
                    return progId != null && progId.StartsWith("MSEdge", System.StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }
    }
}
