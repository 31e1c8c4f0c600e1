/*
 * A general message dialog built from a title, a message, button texts and an icon choice. The
 * primary button answers true and the secondary button answers false. The secondary button is
 * hidden when its text is null, so it must be shown with ShowDialog for DialogResult to apply.
 */
using System.Windows;

namespace CBT.Admin.Views
{
    public partial class ModernDialogWindow : Window
    {
        public ModernDialogWindow(string title, string message, string primaryText, string? secondaryText, DialogIcon icon)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            PrimaryButton.Content = primaryText;
            SecondaryButton.Content = secondaryText;
            SecondaryButton.Visibility = secondaryText == null ? Visibility.Collapsed : Visibility.Visible;
            // Error and Warning each get their own glyph, and every other icon value shows the
            // same default glyph.
            IconText.Text = icon switch
            {
                DialogIcon.Error => "\u2716",
                DialogIcon.Warning => "\u26A0",
                _ => "\u2139"
            };
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
