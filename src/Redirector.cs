/*
 * Turns a command line aimed at the Edge executable into one RedirectDecision and acts on it.
 * Background launches exit quietly, web links go to the default browser, existing local files get
 * the Open with dialog, and anything else shows a small notice window. Resolve does all the
 * parsing without side effects, using the search engine name that Run reads from the registry.
 * Bing search URLs are rewritten to the chosen engine's template along the way. An environment
 * variable inherited by the started browser stops a link from being redirected back here in a
 * loop.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace EdgeManager
{
    // ---------- Fenêtre de notification (interception des ouvertures) ----------
    public sealed class RedirectDecision
    {
        public RedirectKind Kind;
        /// <summary>
        /// Null for Silent and NoticeLaunched and for an --app-id launch without a target; a URL
        /// for OpenUrl and an existing local path for OpenWith.
        /// </summary>
        public string Target;

        public RedirectDecision(RedirectKind kind, string target)
        {
            Kind = kind;
            Target = target;
        }

        public override string ToString() => Kind + (Target != null ? " -> " + Target : "");
    }

    public enum RedirectKind
    {
        Silent, // processus d'arrière-plan ignoré
        OpenUrl, // ouvre la cible dans le navigateur par défaut
        OpenWith, // propose d'ouvrir le fichier local avec une autre application
        NoticeLaunched, // affiche seulement le lancement de Edge
        NoticeUnsupported, // lien ou protocole non pris en charge
    }

    public static class Redirector
    {
        /// <summary>
        /// Each flag is matched as a substring anywhere in the remaining line, ignoring case, so
        /// "--type=" catches every child-process type value.
        /// </summary>
        private static readonly string[] BackgroundFlags = { "--no-startup-window", "--win-session-start", "--headless", "--type=", "--from-installer", "--notification-launch-id", "--uninstall", "--system-level-toast" };

        /// <summary>
        /// Keys use the default case-sensitive comparer, so the engine name must match in lowercase
        /// exactly; an unknown name leaves search URLs untouched.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SearchTemplates =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "google", "https://www.google.com/search?q={q}" },
                { "duckduckgo", "https://duckduckgo.com/?q={q}" },
                { "qwant", "https://www.qwant.com/?q={q}" },
                { "ecosia", "https://www.ecosia.org/search?q={q}" },
                { "brave", "https://search.brave.com/search?q={q}" },
            };

        private const string LoopGuard = "EDGEMANAGER_REDIRECTING";

        public static int Run(string commandLine)
        {
            var decision = Resolve(commandLine, ReadSearchEngine());
            Trace(commandLine, decision);
            switch (decision.Kind)
            {
                case RedirectKind.Silent:
                    return 0;
                case RedirectKind.OpenUrl:
                    // The guard holds the target and is inherited by the default browser started
                    // below; if that launch ends up back here with the same target, a notice is
                    // shown instead of starting the same redirect again. Other links it hands on
                    // later are still opened.
                    if (Environment.GetEnvironmentVariable(LoopGuard) == decision.Target || DefaultBrowser.IsEdge())
                        return ShowNotice(NoticeType.EdgeIsDefault, decision.Target);
                    Environment.SetEnvironmentVariable(LoopGuard, decision.Target);
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(decision.Target) { UseShellExecute = true }); return 0; }
                    catch { return ShowNotice(NoticeType.EdgeIsDefault, decision.Target); }
                case RedirectKind.OpenWith:
                    // OpenAs_RunDLL shows the Windows Open with dialog for the path passed after
                    // it; if rundll32 cannot start, the plain launched notice appears instead.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + decision.Target) { UseShellExecute = false }); return 0; }
                    catch { return ShowNotice(NoticeType.Launched, null); }
                case RedirectKind.NoticeUnsupported:
                    // notifier même en cas de URI non prévu : aucune ouverture n'est laissée sans signal
                    return ShowNotice(NoticeType.Unsupported, decision.Target);
                default:
                    return ShowNotice(NoticeType.Launched, null);
            }
        }

        private static void Trace(string commandLine, RedirectDecision decision)
        {
            try
            {
                // Tracing is on only when EDGEMANAGER_TRACE names a file. Each line holds a
                // sortable local timestamp, the decision and the raw command line, separated by
                // tabs. Any write error is ignored, so tracing never changes the outcome.
                var path = Environment.GetEnvironmentVariable("EDGEMANAGER_TRACE");
                if (string.IsNullOrEmpty(path)) return;
                File.AppendAllText(path, DateTime.Now.ToString("s") + "\t" + decision + "\t" + commandLine + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // Logique commune, testable sans Edge : renvoie la décision sans ouvrir ni afficher
        public static RedirectDecision Resolve(string commandLine, string searchEngine)
        {
            // Everything up to and including the first --edge-redirect is dropped: for a line
            // ending in --edge-redirect "msedge.exe" --foo, what remains is "msedge.exe" --foo.
            var line = commandLine ?? "";
            var redirectIndex = line.IndexOf("--edge-redirect", StringComparison.OrdinalIgnoreCase);
            if (redirectIndex >= 0) line = line.Substring(redirectIndex + "--edge-redirect".Length);
            line = line.Trim();
            // retirer le chemin de msedge.exe du début
            string first, rest;
            SplitFirst(line, out first, out rest);
            // The first token is removed only when it ends in .exe once its quotes are stripped; a
            // line that starts directly with a link is kept whole.
            if (first != null && first.Trim('"').EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) line = rest.Trim();

            foreach (var flag in BackgroundFlags)
                if (line.IndexOf(flag, StringComparison.OrdinalIgnoreCase) >= 0) return new RedirectDecision(RedirectKind.Silent, null);

            string target = null;
            // --single-argument prime : son contenu est un URI (https://, microsoft-edge:, file://)
            var si = line.IndexOf("--single-argument", StringComparison.OrdinalIgnoreCase);
            // Everything after the flag becomes the target, spaces included, with outer whitespace
            // and quotes trimmed, and no further splitting is done.
            if (si >= 0) target = line.Substring(si + "--single-argument".Length).Trim().Trim('"');
            else
            {
                // Otherwise the target is the first --app-url= value, --app= value, or argument
                // starting with neither a dash nor /prefetch, whichever of these comes first.
                foreach (var raw in SplitArgs(line))
                {
                    if (raw.StartsWith("--app-url=", StringComparison.OrdinalIgnoreCase)) { target = raw.Substring(10); break; }
                    if (raw.StartsWith("--app=", StringComparison.OrdinalIgnoreCase)) { target = raw.Substring(6); break; }
                    if (!raw.StartsWith("-") && !raw.StartsWith("/prefetch", StringComparison.OrdinalIgnoreCase)) { target = raw; break; }
                }
            }
            if (string.IsNullOrWhiteSpace(target))
                return new RedirectDecision(line.IndexOf("--app-id", StringComparison.OrdinalIgnoreCase) >= 0 ? RedirectKind.NoticeUnsupported : RedirectKind.NoticeLaunched, null);

            // microsoft-edge: / microsoft-edge:// → la cible réelle se trouve derrière url=… (ou est une URL directe)
            if (target.StartsWith("microsoft-edge:", StringComparison.OrdinalIgnoreCase))
            {
                var inner = target.Substring("microsoft-edge:".Length).TrimStart('/');
                // A query or "url=" part carries the real target, unless the text is itself an
                // http(s) URL whose own parameters hold "url=" (returnurl, redirect_url…); an
                // escaped "http%3A…" is a bare encoded URL and is only unescaped.
                var direct = inner.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || inner.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
                if (inner.StartsWith("?") || (!direct && inner.IndexOf("url=", StringComparison.OrdinalIgnoreCase) >= 0))
                    inner = QueryValue(inner.TrimStart('?'), "url");
                else if (inner.StartsWith("http%3A", StringComparison.OrdinalIgnoreCase) || inner.StartsWith("https%3A", StringComparison.OrdinalIgnoreCase))
                    inner = SafeUnescape(inner);
                target = inner;
                // QueryValue returns null when no url key is present, which lands here as a
                // NoticeLaunched decision.
                if (string.IsNullOrWhiteSpace(target)) return new RedirectDecision(RedirectKind.NoticeLaunched, null);
            }

            if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                // A file: URI becomes its local path; an unparsable one stays as text and is
                // judged by the checks below.
                try { target = new Uri(target).LocalPath; } catch { }
            }
            if (LooksLikeLocalPath(target))
            {
                // An existing file or folder is offered to another application; a missing path, or
                // one whose check throws, gives an unsupported notice showing the path.
                try { if (File.Exists(target) || Directory.Exists(target)) return new RedirectDecision(RedirectKind.OpenWith, target); } catch { }
                return new RedirectDecision(RedirectKind.NoticeUnsupported, target);
            }
            // texte sans schéma : domaine évident → https
            if (!target.Contains("://") && !target.Contains(" ") && target.Contains(".") && !target.StartsWith("."))
                target = "https://" + target;

            Uri uri;
            if (Uri.TryCreate(target, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return new RedirectDecision(RedirectKind.OpenUrl, RewriteSearch(uri, searchEngine));
            }
            return new RedirectDecision(RedirectKind.NoticeUnsupported, target);
        }

        // Recherches Bing interceptées → le moteur choisi dans EdgeManager
        public static string RewriteSearch(Uri uri, string engine)
        {
            string tpl;
            if (string.IsNullOrEmpty(engine) || !SearchTemplates.TryGetValue(engine, out tpl)) return uri.AbsoluteUri;
            var host = uri.Host.ToLowerInvariant();
            if ((host != "www.bing.com" && host != "bing.com") || !uri.AbsolutePath.StartsWith("/search", StringComparison.OrdinalIgnoreCase))
                return uri.AbsoluteUri;
            var q = QueryValue(uri.Query.TrimStart('?'), "q", true);
            if (string.IsNullOrWhiteSpace(q)) return uri.AbsoluteUri;
            return tpl.Replace("{q}", Uri.EscapeDataString(q));
        }

        // "+" encode un espace dans les requêtes de formulaire : on ne le convertit qu'en contexte de requête
        private static string QueryValue(string query, string key, bool plusIsSpace = false)
        {
            // The first pair whose key matches, ignoring case, wins. Pairs without "=" or with an
            // empty key are skipped, and the value runs from the first "=" to the next "&".
            foreach (var p in query.Split('&'))
            {
                var eq = p.IndexOf('=');
                if (eq > 0 && string.Equals(p.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                {
                    var v = p.Substring(eq + 1);
                    // Plus signs become spaces before unescaping, so an escaped %2B still comes
                    // out as a literal plus.
                    if (plusIsSpace) v = v.Replace('+', ' ');
                    return SafeUnescape(v);
                }
            }
            return null;
        }

        private static string SafeUnescape(string s) { try { return Uri.UnescapeDataString(s); } catch { return s; } }
        /// <summary>
        /// Accepts a drive letter, a colon and a slash or backslash, as in C:\ or d:/, or a UNC
        /// path starting with two backslashes.
        /// </summary>
        private static bool LooksLikeLocalPath(string s) => (s.Length > 2 && char.IsLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/')) || s.StartsWith("\\\\");

        private static void SplitFirst(string s, out string first, out string remainder)
        {
            first = null; remainder = s;
            if (string.IsNullOrEmpty(s)) return;
            // A quoted first token keeps both quotes, and the remainder starts right after the
            // closing one; an unclosed quote makes the whole string the first token.
            if (s[0] == '"')
            {
                var close = s.IndexOf('"', 1);
                if (close < 0) { first = s; remainder = ""; return; }
                first = s.Substring(0, close + 1); remainder = s.Substring(close + 1); return;
            }
            var sp = s.IndexOfAny(new[] { ' ', '\t' });
            if (sp < 0) { first = s; remainder = ""; return; }
            first = s.Substring(0, sp); remainder = s.Substring(sp + 1);
        }

        private static System.Collections.Generic.IEnumerable<string> SplitArgs(string s)
        {
            // argument le plus externe sans guillemet de clôture : reste en un seul morceau (pas d'apostrophes parasites)
            var cur = new System.Text.StringBuilder();
            bool inQ = false, anyQuote = false;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Quotes toggle quoted mode and are dropped, and whitespace outside quotes ends a
                // token. So --x "a b" "" gives --x, a b and an empty token, because empty quotes
                // still count as an argument.
                if (c == '"') { inQ = !inQ; anyQuote = true; }
                else if (!inQ && char.IsWhiteSpace(c))
                {
                    if (anyQuote || cur.Length > 0) { yield return cur.ToString(); cur.Clear(); anyQuote = false; }
                }
                else cur.Append(c);
            }
            if (anyQuote || cur.Length > 0) yield return cur.ToString();
        }

        private static string ReadSearchEngine()
        {
            // The 64-bit registry view is requested explicitly. A missing key, a non-string value
            // or any error gives null, which turns off the search rewrite.
            try { using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                  using (var sub = key.OpenSubKey(@"SOFTWARE\EdgeManager")) return sub == null ? null : sub.GetValue("SearchEngine") as string; }
            catch { return null; }
        }
        private static int ShowNotice(NoticeType type, string url)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Theme.Init(app);
            Theme.Apply(Settings.Load().Theme);
            var w = BuildNotice(type, url);
            // se referme d'elle-même ; reste tant que la souris survole
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // A tick while the pointer is over the window does nothing, so the window closes at
            // the first 15-second tick that finds it unhovered.
            timer.Tick += (s, e) => { if (!w.IsMouseOver) { timer.Stop(); w.Close(); } };
            timer.Start();
            app.Run(w);
            return 0;
        }

        public enum NoticeType { Launched, EdgeIsDefault, Unsupported }
        public static Window BuildNotice(NoticeType type, string url)
        {
            var w = (Window)Res.Xaml("Notice.xaml");
            try { w.Icon = Res.Icon(); } catch { }
            var titleText = (TextBlock)w.FindName("NoticeTitle");
            var textBlock = (TextBlock)w.FindName("NoticeText");
            var urlText = (TextBlock)w.FindName("NoticeUrl");
            var buttons = (StackPanel)w.FindName("NoticeButtons");
            ((Button)w.FindName("NoticeClose")).Click += (s, e) => w.Close();

            switch (type)
            {
                case NoticeType.EdgeIsDefault:
                    titleText.Text = "Ce lien devait s'ouvrir dans Edge";
                    textBlock.Text = "Microsoft Edge est désactivé sur ce poste et il est encore défini comme navigateur par défaut. Choisissez un autre navigateur par défaut pour que ces liens s'ouvrent automatiquement.";
                    if (!string.IsNullOrEmpty(url))
                    {
                        urlText.Text = url; urlText.Visibility = Visibility.Visible;
                        // Copy is offered only when there is a link; clipboard errors are ignored.
                        Add(buttons, "Copier le lien", "SecondaryButton", () => { try { Clipboard.SetText(url); } catch { } });
                    }
                    Add(buttons, "Choisir un navigateur", "PrimaryButton", () => Native.OpenUrl("ms-settings:defaultapps"));
                    break;
                case NoticeType.Unsupported:
                    titleText.Text = "Microsoft Edge est désactivé";
                    textBlock.Text = "Ce contenu nécessitait Microsoft Edge, qui a été désactivé sur ce poste par Edge Manager.";
                    if (!string.IsNullOrEmpty(url)) { urlText.Text = url; urlText.Visibility = Visibility.Visible; }
                    Add(buttons, "OK", "PrimaryButton", null);
                    break;
                default:
                    titleText.Text = "Microsoft Edge est désactivé";
                    textBlock.Text = "Edge a été désactivé sur ce poste par Edge Manager. Utilisez votre navigateur habituel : les liens destinés à Edge y sont automatiquement redirigés.";
                    Add(buttons, "OK", "PrimaryButton", null);
                    break;
            }

            // Placed after layout, when ActualWidth and ActualHeight are known, 16 pixels in from
            // the bottom-right of the work area, which excludes the taskbar.
            w.Loaded += (s, e) => { var wa = SystemParameters.WorkArea; w.Left = wa.Right - w.ActualWidth - 16; w.Top = wa.Bottom - w.ActualHeight - 16; };
            // SourceInitialized is the first point where the window handle exists, which the frame
            // colour call needs.
            w.SourceInitialized += (s, e) => Native.ApplyWindowFrame(w, Theme.IsDark);
            w.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
            return w;

            Button Add(StackPanel parent, string label, string style, Action action)
            {
                // Buttons appear in call order, 8 pixels apart, and each closes the window after
                // running its action, if any.
                var b = new Button { Content = label, Margin = new Thickness(8, 0, 0, 0), Height = 32 };
                b.SetResourceReference(Button.StyleProperty, style);
                b.Click += (s, e) => { if (action != null) action(); w.Close(); };
                parent.Children.Add(b);
                return b;
            }
        }
    }
}
