/*
 * Composes an SMS to one user, records it through the unit of work and closes the dialog that
 * shows it. Picking a template rewrites Message from the recipient's details, and each Message
 * change refreshes CharacterCount. The send command checks the text and phone, then saves a
 * Pending record. It then marks that record Sent and saves again. Last it shows a toast and closes
 * the SendSMSDialog bound to this instance.
 */
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CBT.Admin.Services;

namespace CBT.Admin.ViewModels
{
    public partial class SendSMSViewModel : ObservableObject
    {
        /// <summary>
        /// The constructor does not null-check this, so SendSMSAsync tests it before use.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// The recipient is required, and it supplies the phone number and the names filled into
        /// the templates.
        /// </summary>
        private readonly User _recipient;
        /// <summary>
        /// This is optional, and every use goes through the null-conditional operator.
        /// </summary>
        private readonly IToastService? _toastService;

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private bool _isSending;

        [ObservableProperty]
        private string _selectedTemplate = string.Empty;

        /// <summary>
        /// Derived from Message by OnMessageChanged, so "Hello" gives 5.
        /// </summary>
        [ObservableProperty]
        private int _characterCount;

        /// <summary>
        /// Entries must match the case labels in UpdateTemplate exactly; any other name leaves
        /// Message unchanged.
        /// </summary>
        public List<string> Templates { get; } = new()
        {
            "Welcome Message",
            "Exam Reminder",
            "Results Notification",
            "Custom"
        };

        public User Recipient => _recipient;
        /// <summary>
        /// A missing phone becomes an empty string, which the send validation rejects.
        /// </summary>
        public string RecipientPhone => _recipient.Phone ?? string.Empty;

        public SendSMSViewModel(IUnitOfWork unitOfWork, User recipient, IToastService? toastService)
        {
            _unitOfWork = unitOfWork;
            _recipient = recipient ?? throw new ArgumentNullException(nameof(recipient));
            _toastService = toastService;

            // Set default template
            SelectedTemplate = Templates[0];
            // Fills Message from the welcome template, which also sets CharacterCount through
            // OnMessageChanged.
            UpdateTemplate();
        }

        /// <summary>
        /// A missing registration number shows as "pending". "Custom" and unknown names keep the
        /// current text, so the previous template's wording stays editable.
        /// </summary>
        private void UpdateTemplate()
        {
            switch (SelectedTemplate)
            {
                case "Welcome Message":
                    Message = $"Welcome {_recipient.FullName}! Your registration number is {_recipient.RegistrationNumber ?? "pending"}. Thank you for registering with TelteDor CBT.";
                    break;
                case "Exam Reminder":
                    Message = $"Dear {_recipient.FullName}, this is a reminder that you have an upcoming exam. Please ensure you arrive on time. Good luck!";
                    break;
                case "Results Notification":
                    Message = $"Dear {_recipient.FullName}, your exam results are now available. Please log in to your account to view them.";
                    break;
                case "Custom":
                    // Keep existing message
                    break;
            }
        }

        /// <summary>
        /// Null counts as 0 characters.
        /// </summary>
        partial void OnMessageChanged(string value)
        {
            CharacterCount = value?.Length ?? 0;
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so reselecting the
        /// same template keeps user edits.
        /// </summary>
        partial void OnSelectedTemplateChanged(string value)
        {
            UpdateTemplate();
        }

        /// <summary>
        /// The generated command is exposed as SendSMSCommand.
        /// </summary>
        [RelayCommand]
        private async Task SendSMSAsync()
        {
            // Validation
            if (string.IsNullOrWhiteSpace(Message))
            {
                MessageBox.Show("Please enter a message to send.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A phone number made only of whitespace is treated as missing.
            if (string.IsNullOrWhiteSpace(RecipientPhone))
            {
                MessageBox.Show("The recipient does not have a phone number on file.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsSending = true;

                // With no unit of work, nothing is saved and the dialog stays open.
                if (_unitOfWork != null)
                {
                    // Create SMS notification record
                    var smsNotification = new SMSNotification
                    {
                        RecipientId = _recipient.Id,
                        RecipientPhone = RecipientPhone,
                        Message = Message,
                        Status = SMSStatus.Pending,
                        CreatedAt = DateTime.UtcNow
                    };

                    // Save to database
                    await _unitOfWork.SMSNotifications.AddAsync(smsNotification);
                    // The Pending row is committed first. If the second save throws, the row stays
                    // Pending and the catch reports the error.
                    await _unitOfWork.SaveChangesAsync();

                    // Simulate SMS sending (in production, integrate with an SMS gateway)
                    smsNotification.Status = SMSStatus.Sent;
                    smsNotification.SentAt = DateTime.UtcNow;
                    smsNotification.Provider = "TelteDor SMS Service";
                    
                    // Marks the tracked entity as modified so the next save writes Status, SentAt
                    // and Provider.
                    _unitOfWork.SMSNotifications.Update(smsNotification);
                    await _unitOfWork.SaveChangesAsync();

                    _toastService?.ShowSuccess($"SMS sent successfully to {RecipientPhone}", 3);
                    
                    // Close dialog
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Matching on DataContext closes only this view model's dialog, even if
                        // other SendSMSDialog windows are open.
                        var window = Application.Current.Windows
                            .OfType<Views.SendSMSDialog>()
                            .FirstOrDefault(w => w.DataContext == this);
                        window?.Close();
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors appear both as a message box and a toast, and the dialog stays open so
                // the user can retry.
                MessageBox.Show($"Error sending SMS: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _toastService?.ShowError($"Failed to send SMS: {ex.Message}", 5);
            }
            finally
            {
                // Runs on every path after sending starts, including failures and a missing unit
                // of work.
                IsSending = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closes the same dialog without saving anything.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = Application.Current.Windows
                    .OfType<Views.SendSMSDialog>()
                    .FirstOrDefault(w => w.DataContext == this);
                window?.Close();
            });
        }
    }
}
