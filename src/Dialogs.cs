/*
 * Builds and shows themed modal message dialogs from a XAML template. Show passes Build a callback
 * that stores the clicked button's index in a local variable, blocks on ShowDialog, and returns
 * that index, or -1 if the window closes without a button click. Build fills the template's named
 * elements: an icon whose glyph and brush keys depend on the kind, the title, the message, an
 * optional bullet list and one button per definition. Info, Error and Confirm are fixed presets
 * over Show.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EdgeManager
{
    /// <summary>
    /// Error shares Danger's value, so the switch in Build treats both the same.
    /// </summary>
    public enum DialogKind { Info, Success, Warning, Danger, Question, Error = Danger }

    public static class Dialogs
    {
        /// <summary>Affiche une fenêtre de dialogue modale. Retourne l'index du bouton choisi (-1 si fermée).</summary>
        public static int Show(Window owner, DialogKind kind, string title, string message,
                               IList<string> bullets, params DialogButton[] buttons)
        {
            // Stays -1 unless a button's Click handler reports its index before the window closes.
            int result = -1;
            var w = Build(owner, kind, title, message, bullets, buttons, i => result = i);
            w.ShowDialog();
            return result;
        }

        /// <summary>Construit la fenêtre de dialogue sans l'afficher.</summary>
        public static Window Build(Window owner, DialogKind kind, string title, string message,
                                   IList<string> bullets, DialogButton[] buttons, Action<int> onResult)
        {
            // Every FindName cast below expects an element of that name and type in this template.
            var w = (Window)Res.Xaml("Dialog.xaml");
            w.Title = title;
            // If the icon cannot be loaded, the window keeps its default icon.
            try { w.Icon = Res.Icon(); } catch { }

            // Sans propriétaire déjà chargé, la fenêtre est centrée à l'écran et visible dans la barre des tâches.
            if (owner != null && owner.IsLoaded) w.Owner = owner;
            else { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; w.ShowInTaskbar = true; }

            // Icône
            var icon = (Border)w.FindName("DlgIconBg");
            var iconText = (TextBlock)w.FindName("DlgIcon");
            string iconGlyph; string brush; string softBrush;
            // brush and softBrush are resource keys, not brushes. For example, Warning takes the
            // glyph colour from "Warning" and the circle background from "WarningSoft". Question
            // and Info use the same colours and differ only by glyph.
            switch (kind)
            {
                case DialogKind.Success: iconGlyph = "\uE73E"; brush = "Success";   softBrush = "SuccessSoft"; break;
                case DialogKind.Warning: iconGlyph = "\uE7BA"; brush = "Warning";   softBrush = "WarningSoft"; break;
                case DialogKind.Danger:  iconGlyph = "\uE74D"; brush = "Danger";    softBrush = "DangerSoft";  break;
                case DialogKind.Question:iconGlyph = "\uE9CE"; brush = "Info";      softBrush = "InfoSoft";    break;
                default:                 iconGlyph = "\uE946"; brush = "Info";      softBrush = "InfoSoft";    break;
            }
            iconText.Text = iconGlyph;
            // A resource reference resolves the key dynamically, so a theme change also recolours
            // open dialogs.
            iconText.SetResourceReference(TextBlock.ForegroundProperty, brush);
            icon.SetResourceReference(Border.BackgroundProperty, softBrush);

            ((TextBlock)w.FindName("DlgTitle")).Text = title;
            var msg = (TextBlock)w.FindName("DlgMessage");
            msg.Text = message ?? "";
            // A null or empty message hides the block so that it takes no space.
            if (string.IsNullOrEmpty(message)) msg.Visibility = Visibility.Collapsed;

            // Puces (« ! » en tête = avertissement)
            var extra = (StackPanel)w.FindName("DlgExtra");
            if (bullets != null)
                foreach (var b in bullets)
                {
                    // For example, "!Restart needed" gets the warning mark and shows "Restart
                    // needed" in the Text brush. Other bullets get the accent mark and the dimmer
                    // TextDim brush.
                    var warn = b.StartsWith("!");
                    var g = new Grid { Margin = new Thickness(0, 7, 0, 0) };
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition());
                    var mark = new TextBlock { Text = warn ? "\uE7BA" : "\uE73E", FontSize = 12, Margin = new Thickness(0, 3, 10, 0), VerticalAlignment = VerticalAlignment.Top };
                    mark.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
                    mark.SetResourceReference(TextBlock.ForegroundProperty, warn ? "Warning" : "Accent");
                    var t = new TextBlock { Text = warn ? b.Substring(1).Trim() : b, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
                    t.SetResourceReference(TextBlock.ForegroundProperty, warn ? "Text" : "TextDim");
                    Grid.SetColumn(t, 1); g.Children.Add(mark); g.Children.Add(t);
                    extra.Children.Add(g);
                }

            // Boutons
            var panel = (StackPanel)w.FindName("DlgButtons");
            for (int i = 0; i < buttons.Length; i++)
            {
                // Each click lambda captures its own copy of the index. Capturing i instead would
                // report buttons.Length for every button.
                int index = i;
                var def = buttons[i];
                var btn = new Button
                {
                    Content = def.Text,
                    MinWidth = 96,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = def.IsDefault,
                    IsCancel = def.IsCancel
                };
                // A null style falls back to SecondaryButton.
                btn.SetResourceReference(FrameworkElement.StyleProperty, def.Style ?? "SecondaryButton");
                // onResult runs before Close, so Show's result is set by the time ShowDialog
                // returns.
                btn.Click += (s, e) => { if (onResult != null) onResult(index); w.Close(); };
                panel.Children.Add(btn);
            }

            // Lets the user drag the window from anywhere. Exceptions from DragMove are ignored.
            w.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
            // The frame is applied once the native window handle exists.
            w.SourceInitialized += (s, e) => Native.ApplyWindowFrame(w, Theme.IsDark);
            // Escape closes the window without calling onResult, so Show returns -1.
            w.KeyDown += (s, e) => { if (e.Key == Key.Escape) w.Close(); };
            return w;
        }

        public static void Info(Window owner, string title, string message)
        {
            Show(owner, DialogKind.Info, title, message, null, new DialogButton("OK", "PrimaryButton", true, true));
        }

        public static void Error(Window owner, string title, string message)
        {
            Show(owner, DialogKind.Danger, title, message, null, new DialogButton("Fermer", "PrimaryButton", true, true));
        }

        /// <summary>Demande une confirmation. Retourne vrai si le bouton de confirmation a été choisi.</summary>
        public static bool Confirm(Window owner, DialogKind kind, string title, string message,
                                   IList<string> bullets, string confirmText, bool danger = false)
        {
            // Cancel is index 0 and confirm is index 1, so only a confirm click returns true.
            // Escape or any other close returns false.
            return Show(owner, kind, title, message, bullets,
                        new DialogButton("Annuler", "SecondaryButton", false, true),
                        new DialogButton(confirmText, danger ? "DangerButton" : "PrimaryButton", true, false)) == 1;
        }
    }
}
