/*
 * Base control for one check in the main window. Subclasses implement VerifyAsync and report
 * progress through SetStatusAsync and SetError, which marshal every UI change onto the control's
 * dispatcher so they may be called from any thread. Subclasses can also add buttons to a panel and
 * raise ImportComplete through ImportCompleted.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ServerDiagnostics.VerificationItems
{
    /// <summary>
    ///     A list item of the main window that runs one check and shows its status.
    /// </summary>
    public abstract partial class VerificationTemplate : UserControl
    {
        public enum Status
        {
            Pending,
            Ok,
            Error
        }

        public event Notify ImportComplete;

        protected VerificationTemplate()
        {
            InitializeComponent();
        }

        public abstract void VerifyAsync();

        protected Task SetStatusAsync(Status status)
        {
            // Returns the dispatcher operation's task, so a caller that awaits it knows the
            // display has changed before taking its next step.
            return Dispatcher.InvokeAsync(() =>
            {
                pnlError.Visibility = status == Status.Error ? Visibility.Visible : Visibility.Collapsed;
                switch (status)
                {
                    case Status.Pending:
                        txtStatus.Text = "Checking...";
                        txtStatus.Foreground = Brushes.Gray;
                        break;
                    case Status.Ok:
                        txtStatus.Text = "OK";
                        txtStatus.Foreground = Brushes.Green;
                        break;
                    // Error falls to the default branch, as would any added value.
                    default:
                        txtStatus.Text = "Error";
                        txtStatus.Foreground = Brushes.Red;
                        break;
                }
            }).Task;
        }

        protected async Task SetError(string message)
        {
            // The text is set before the status, so the error panel becomes visible already
            // showing the message.
            await Dispatcher.InvokeAsync(() => txtError.Text = message);
            await SetStatusAsync(Status.Error);
        }

        protected Button AddButton(Panel panel, string caption, Notify onClick)
        {
            Button button = new Button { Content = caption, Padding = new Thickness(10, 2, 10, 2) };
            button.Click += (sender, e) => onClick();
            panel.Children.Add(button);
            return button;
        }

        protected void ImportCompleted()
        {
            ImportComplete?.Invoke();
        }
    }
}
