/*
 * Content management view whose toolbar, row and pagination buttons each respond only by showing a
 * message box that describes the action. None of the handlers read or change any data. Delete
 * first asks for a Yes/No confirmation and shows a second message only on Yes. Page buttons put
 * their own Content into the message as the page number.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CBT.Admin.Views
{
    public partial class ContentView : UserControl
    {
        public ContentView()
        {
            InitializeComponent();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Import Content dialog will open here.\n\nThis feature will allow you to import questions, exams, and materials from files.", 
                "Import Content", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void AddContentButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Add Content dialog will open here.\n\nYou will be able to create new questions, exams, or educational materials.", 
                "Add Content", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// View and Edit do not look at any selected item; each shows the same fixed text whatever
        /// is selected.
        /// </summary>
        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("View Content dialog will open here.\n\nYou will be able to preview the selected content item.", 
                "View Content", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Edit Content dialog will open here.\n\nYou will be able to modify the selected content item.", 
                "Edit Content", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show("Are you sure you want to delete this content item?\n\nThis action cannot be undone.", 
                "Delete Content", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
            // Any answer other than Yes, including closing the box, ends the handler with no
            // further message.
            if (result == MessageBoxResult.Yes)
            {
                System.Windows.MessageBox.Show("Content item deleted successfully.\n\n(Placeholder functionality - no actual deletion performed)", 
                    "Content Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Previous and next keep no current page; every click shows the same fixed message.
        /// </summary>
        private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
        {
            // Placeholder - pagination navigation
            System.Windows.MessageBox.Show("Navigating to previous page...\n\n(Placeholder functionality - pagination will be implemented in Phase 2)", 
                "Previous Page", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            // Placeholder - pagination navigation
            System.Windows.MessageBox.Show("Navigating to next page...\n\n(Placeholder functionality - pagination will be implemented in Phase 2)", 
                "Next Page", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // Placeholder - specific page navigation
            var button = sender as Button;
            // The as cast gives null for a sender that is not a Button, so such a sender, or a
            // button with null Content, is ignored silently.
            if (button?.Content != null)
            {
                System.Windows.MessageBox.Show($"Navigating to page {button.Content}...\n\n(Placeholder functionality - pagination will be implemented in Phase 2)", 
                    "Page Navigation", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
