/*
 * Reads the exe's embedded XAML as plain XML, and three source files as text, to check that every
 * element name and resource key the code asks for exists. Each source file names its window
 * through its Res.Xaml("…") call. The named lookups are matched against that window's x:Name
 * elements. Wanted keys are gathered from fixed lists, SetResourceReference literals, and
 * whole-value DynamicResource or StaticResource attributes. Each key must be in Theme.xaml or in
 * both theme variants. Failures are collected and reported together in one final assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace EdgeManager.Tests
{
    /// <summary>
    /// Les fenêtres XAML incorporées à l'exe contiennent chaque nom et chaque clé de ressource que le
    /// code demande. WPF ne se charge pas ici : le XAML est lu comme du XML.
    /// </summary>
    public class XamlResourcesTests
    {
        /// <summary>
        /// XAML language namespace, used to read x:Key, x:Name and x:Class attributes.
        /// </summary>
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        // Clés passées par variable : tons (+ « Soft »), styles des boutons de dialogue, d'avis et d'outils.
        private static readonly string[] KeysByVariable =
        {
            "Success", "Warning", "Danger", "Info", "Accent", "Text", "TextDim", "TextFaint",
            "SuccessSoft", "WarningSoft", "DangerSoft", "InfoSoft", "NeutralSoft",
        };
        /// <summary>
        /// Style key mapped to the TargetType it must declare; these keys are also added to the
        /// wanted set.
        /// </summary>
        private static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            { "PrimaryButton", "Button" }, { "SecondaryButton", "Button" }, { "DangerButton", "Button" }, { "GhostButton", "Button" },
            { "Card", "Border" }, { "Check", "CheckBox" },
        };

        /// <summary>
        /// Resource names are looked up in the assembly that holds Res, which must contain them.
        /// </summary>
        private static XDocument Load(string name)
        {
            using (var s = typeof(EdgeManager.Res).Assembly.GetManifestResourceStream(name))
            {
                Assert.True(s != null, name + " n'est pas incorporé à l'exe");
                var doc = XDocument.Load(s);
                Assert.False(doc.Descendants().Any(e => e.Attribute(X + "Class") != null), name + " : x:Class interdit en XAML libre");
                return doc;
            }
        }

        /// <summary>
        /// Only direct children of the root are read, so keys nested deeper do not count; elements
        /// without x:Key are skipped.
        /// </summary>
        private static HashSet<string> Keys(XDocument d) =>
            new HashSet<string>(d.Root.Elements().Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null));

        [Fact]
        public void Every_name_and_resource_key_the_code_asks_for_is_in_the_xaml()
        {
            var src = Path.Combine(StandIn.RepoRoot(), "src");
            var errors = new List<string>();
            // Chaque fichier de code charge une fenêtre par Res.Xaml et y cherche ses éléments.
            var windows = new[] { "MainController.cs", "Dialogs.cs", "Redirector.cs" }.Select(f => File.ReadAllText(Path.Combine(src, f)))
                .ToDictionary(c => Regex.Match(c, @"Res\.Xaml\(""(\w+\.xaml)""\)").Groups[1].Value);
            // A file with no Res.Xaml match gives an empty key and fails here; two files naming
            // the same window make ToDictionary throw.
            Assert.Equal(new[] { "Dialog.xaml", "MainWindow.xaml", "Notice.xaml" }, windows.Keys.OrderBy(k => k));
            var xaml = windows.Keys.ToDictionary(n => n, Load);
            var theme = Load("Theme.xaml");
            var dark = Keys(Load("ThemeDark.xaml"));
            var light = Keys(Load("ThemeLight.xaml"));
            var common = Keys(theme);

            // One set shared by all windows, seeded with keys the code passes through variables,
            // which the regex scan cannot see.
            var wanted = new HashSet<string>(KeysByVariable.Concat(Styles.Keys));
            foreach (var w in windows)
            {
                var code = w.Value;
                // A lookup keeps duplicate names, so the count check below can report them.
                var named = xaml[w.Key].Descendants().Where(e => e.Attribute(X + "Name") != null)
                    .ToLookup(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
                // Matches both forms, E<Type>("name") and (Type)w.FindName("name"); the cast may
                // be namespace-qualified. NotEmpty guards against the pattern silently matching
                // nothing.
                var lookups = Regex.Matches(code, @"\bE<(\w+)>\(""(\w+)""\)|\((?:[\w.]+\.)?(\w+)\)w\.FindName\(""(\w+)""\)").Cast<Match>().ToList();
                Assert.NotEmpty(lookups);
                foreach (var m in lookups)
                {
                    var type = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
                    var name = m.Groups[1].Success ? m.Groups[2].Value : m.Groups[4].Value;
                    var found = named[name].ToList();
                    // A name must appear exactly once. Example: a missing Button name gives
                    // "attendu en Button, trouvé []". FrameworkElement accepts any element type.
                    if (found.Count != 1 || (type != "FrameworkElement" && found[0] != type))
                        errors.Add(w.Key + " : " + name + " attendu en " + type + ", trouvé [" + string.Join(",", found) + "]");
                }
                // Clés littérales de SetResourceReference (hors valeurs comparées par == et suffixes concaténés).
                foreach (Match call in Regex.Matches(code, @"SetResourceReference\([^,;]+,([^;]*)\);"))
                    foreach (Match lit in Regex.Matches(call.Groups[1].Value, @"(?<!(==|\+)\s*)""(\w+)"""))
                        wanted.Add(lit.Groups[2].Value);
                // Ressources dynamiques des fenêtres elles-mêmes.
                foreach (var a in xaml[w.Key].Descendants().Attributes())
                {
                    // Only values that are just the markup are taken; values with extra parts are
                    // skipped.
                    var m = Regex.Match(a.Value, @"^\{DynamicResource (\w+)\}$");
                    if (m.Success) wanted.Add(m.Groups[1].Value);
                }
            }
            // The theme's own references, StaticResource included, must resolve too.
            foreach (var a in theme.Descendants().Attributes())
            {
                var m = Regex.Match(a.Value, @"^\{(?:Dynamic|Static)Resource (\w+)\}$");
                if (m.Success) wanted.Add(m.Groups[1].Value);
            }

            // Example: a key defined only in ThemeDark.xaml and not in Theme.xaml is reported.
            foreach (var key in wanted)
                if (!common.Contains(key) && !(dark.Contains(key) && light.Contains(key)))
                    errors.Add("clé « " + key + " » absente de Theme.xaml et de ThemeDark.xaml + ThemeLight.xaml");
            // Checked for every theme key, wanted or not, so the two variants stay in step.
            foreach (var key in dark.Union(light).Where(k => !(dark.Contains(k) && light.Contains(k))))
                errors.Add("clé « " + key + " » dans un seul des deux thèmes");
            foreach (var s in Styles)
            {
                // TargetType is compared as a raw string, so "{x:Type Button}" would not equal
                // "Button".
                var style = theme.Root.Elements().FirstOrDefault(e => (string)e.Attribute(X + "Key") == s.Key);
                if (style == null || style.Name.LocalName != "Style" || (string)style.Attribute("TargetType") != s.Value)
                    errors.Add("style « " + s.Key + " » : Style pour " + s.Value + " attendu");
            }
            // All errors are joined into one message, so a single run lists every problem.
            Assert.True(errors.Count == 0, string.Join(Environment.NewLine, errors));
        }
    }
}
