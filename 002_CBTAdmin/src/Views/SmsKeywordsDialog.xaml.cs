/*
 * Window for SMS keywords whose code-behind only loads its XAML and closes on the close button.
 */
using System.Windows;

namespace CBT.Admin.Views
{
    public partial class SmsKeywordsDialog : Window
    {
        public SmsKeywordsDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
