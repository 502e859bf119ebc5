namespace EdgeManager
{
    /// <summary>Bouton d'une fenêtre de dialogue : libellé, style du thème et rôle clavier.</summary>
    public sealed class DialogButton
    {
        public readonly string Text, Style;
        public readonly bool IsDefault, IsCancel;

        public DialogButton(string text, string style, bool isDefault, bool isCancel)
        {
            Text = text; Style = style; IsDefault = isDefault; IsCancel = isCancel;
        }
    }
}
