/*
 * Code-behind for a virtual class management screen, in which every click handler only shows
 * message boxes and changes no data or session state. The create, view, edit, report and export
 * handlers show one information box that lists what the matching action covers. Pause, end and
 * cancel ask a Yes/No question first and show a follow-up box only on Yes. Start and the three
 * pagination handlers show a single information box, and the page button includes the clicked
 * button's label in its text.
 */
using System.Windows;
using System.Windows.Controls;

namespace CBT.Admin.Views;

/// <summary>
/// Interaction logic for VirtualClassManageView.xaml
/// </summary>
public partial class VirtualClassManageView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML-defined layout and must run before any control in it is
    /// used.
    /// </summary>
    public VirtualClassManageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows one OK-only information box; its result is ignored.
    /// </summary>
    private void CreateVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Create Virtual Class dialog will open here.\n\n" +
            "You will be able to:\n" +
            "- Set class name and description\n" +
            "- Select instructor\n" +
            "- Choose test/exam to conduct\n" +
            "- Set date and time\n" +
            "- Configure participant limits\n" +
            "- Set up proctoring options\n" +
            "- Configure session settings",
            "Create Virtual Class",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Same pattern as create: one information box, no other effect.
    /// </summary>
    private void ViewVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "View Virtual Class dialog will open here.\n\n" +
            "You will see:\n" +
            "- Complete class details\n" +
            "- Instructor information\n" +
            "- Participant list\n" +
            "- Session status and metrics\n" +
            "- Real-time connection status\n" +
            "- Chat/messaging activity\n" +
            "- Screen sharing status",
            "View Virtual Class",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// One information box whose text lists the editable fields; nothing is modified.
    /// </summary>
    private void EditVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Edit Virtual Class dialog will open here.\n\n" +
            "You will be able to modify:\n" +
            "- Class name and description\n" +
            "- Instructor assignment\n" +
            "- Date and time\n" +
            "- Participant limits\n" +
            "- Session settings\n" +
            "- Proctoring options",
            "Edit Virtual Class",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// A two-step flow: a Yes/No question, then a follow-up box only when the answer is Yes.
    /// </summary>
    private void PauseVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to pause this virtual class session?\n\n" +
            "Participants will be temporarily disconnected but can reconnect when the session resumes.",
            "Pause Virtual Class",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Answering No ends the handler with no further box.
        if (result == MessageBoxResult.Yes)
        {
            // This box only reports the pause; no session object is touched here.
            MessageBox.Show(
                "Virtual class session has been paused.\n\n" +
                "Participants can reconnect when you resume the session.",
                "Session Paused",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Uses the same two-step flow as pause, but with a warning icon, because the text describes an
    /// action that cannot be resumed.
    /// </summary>
    private void EndVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to end this virtual class session?\n\n" +
            "All participants will be disconnected and the session cannot be resumed.",
            "End Virtual Class",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only Yes leads to the follow-up box.
        if (result == MessageBoxResult.Yes)
        {
            // The message says participants were disconnected, but this handler changes nothing
            // besides showing the box.
            MessageBox.Show(
                "Virtual class session has been ended.\n\n" +
                "All participants have been disconnected.",
                "Session Ended",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Unlike pause, end and cancel, start has no confirmation step, and its single box is shown
    /// unconditionally.
    /// </summary>
    private void StartVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Starting virtual class session...\n\n" +
            "Participants will be notified and can now join the session.",
            "Start Virtual Class",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// A two-step flow with a warning icon, matching end.
    /// </summary>
    private void CancelVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to cancel this scheduled virtual class?\n\n" +
            "This action cannot be undone.",
            "Cancel Virtual Class",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Answering No dismisses the handler silently.
        if (result == MessageBoxResult.Yes)
        {
            // Reports the cancellation only; no notification is sent from this handler.
            MessageBox.Show(
                "Virtual class has been cancelled.\n\n" +
                "Participants will be notified of the cancellation.",
                "Virtual Class Cancelled",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// One information box listing the report's contents.
    /// </summary>
    private void ViewReportButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "View Report dialog will open here.\n\n" +
            "You will see a detailed report including:\n" +
            "- Session summary\n" +
            "- Participant attendance\n" +
            "- Performance metrics\n" +
            "- Technical issues log\n" +
            "- Chat activity summary\n" +
            "- Duration and engagement statistics",
            "View Report",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// One information box naming the export formats; no file is written.
    /// </summary>
    private void ExportVirtualClassButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Export Virtual Class dialog will open here.\n\n" +
            "You will be able to export session data to:\n" +
            "- PDF report\n" +
            "- Excel format\n" +
            "- CSV format\n\n" +
            "Export options include participant lists, attendance, and performance data.",
            "Export Virtual Class",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows an information box; the displayed page does not change.
    /// </summary>
    private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Navigating to previous page...\n\n" +
            "(Placeholder functionality - pagination will be implemented in Phase 2)",
            "Previous Page",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows an information box, as with previous; the page stays the same.
    /// </summary>
    private void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Navigating to next page...\n\n" +
            "(Placeholder functionality - pagination will be implemented in Phase 2)",
            "Next Page",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Shared by the numbered page buttons: a button whose Content is "3" shows "Navigating to page
    /// 3...".
    /// </summary>
    private void PageButton_Click(object sender, RoutedEventArgs e)
    {
        // A sender that is not a Button, or one with null Content, produces no message at all.
        if (sender is Button button && button.Content != null)
        {
            MessageBox.Show(
                $"Navigating to page {button.Content}...\n\n" +
                "(Placeholder functionality - pagination will be implemented in Phase 2)",
                "Page Navigation",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
