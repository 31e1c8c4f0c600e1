using System.Windows;
using CBT.Admin.ViewModels;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for LoginWindow.xaml
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Closed before a login: App holds the program open (OnExplicitShutdown) until the main window is shown
        Closed += (_, _) =>
        {
            if (Application.Current.ShutdownMode == ShutdownMode.OnExplicitShutdown)
                Application.Current.Shutdown();
        };
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }
}
