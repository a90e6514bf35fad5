/*
 * Shows a modal message in one of two modes chosen by confirmation: a delete confirmation, or a
 * plain notice with a single close button. The caller reads the outcome from ShowDialog, which
 * returns true when the accept button is clicked.
 */
using System.Windows;

namespace GalreMex.Views.Shared
{
    public partial class BulkDeletionDialog : Wpf.Ui.Controls.FluentWindow
    {
        public BulkDeletionDialog(
            string title,
            string message,
            bool confirmation)
        {
            InitializeComponent();
            this.Title = title;
            MessageText.Text = message;
            AcceptButton.Content = confirmation ? "削除" : "閉じる";
            // In confirmation mode Enter presses Cancel, so a stray keypress cannot confirm a
            // deletion; in notice mode Enter presses the close button.
            AcceptButton.IsDefault = !confirmation;
            CancelButton.IsDefault = confirmation;
            CancelButton.Visibility = confirmation
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (confirmation)
            {
                // Resource references pick up theme changes, and only confirmations get the danger
                // colours.
                AcceptButton.SetResourceReference(
                    BackgroundProperty,
                    "NordatraDangerBrush");
                AcceptButton.SetResourceReference(
                    ForegroundProperty,
                    "NordatraDangerOnBrush");
            }
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
