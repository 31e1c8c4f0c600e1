/*
 * Information dialog with no logic beyond loading its layout and closing when its close button is
 * clicked.
 */
using System.Windows;

namespace CBT.Admin.Views
{
    public partial class BulkSmsInfoDialog : Window
    {
        public BulkSmsInfoDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
