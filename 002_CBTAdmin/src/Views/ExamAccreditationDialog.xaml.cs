/*
 * Dialog window bound to the view model it is given; once the window has loaded it awaits the view
 * model's InitializeAsync, and the close button ends the dialog with a true result.
 */
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    /// <summary>
    /// Interaction logic for ExamAccreditationDialog.xaml
    /// </summary>
    public partial class ExamAccreditationDialog : Window
    {
        private readonly ExamAccreditationDialogViewModel _viewModel;

        public ExamAccreditationDialog(ExamAccreditationDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            this.Loaded += ExamAccreditationDialog_Loaded;
        }

        private async void ExamAccreditationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.InitializeAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
