/*
 * Dialog that binds to a supplied biometrics view model and asks it to load its records once the
 * window has loaded; a close button dismisses it.
 */
using System;
using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views
{
    public partial class BiometricsDialog : Window
    {
        private readonly BiometricsViewModel _viewModel;

        public BiometricsDialog(BiometricsViewModel viewModel)
        {
            // A null view model is rejected up front, since the bindings and the Loaded handler
            // both rely on it.
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            _viewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;

            // Load biometric records when dialog opens
            Loaded += async (s, e) => await _viewModel.LoadBiometricRecordsAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
