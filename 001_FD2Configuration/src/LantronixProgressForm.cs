/*
 * Shows a fixed-size dialog with a status label and an indeterminate marquee bar while some
 * operation runs. The Cancel button only raises CancelRequested, so subscribers decide how to stop
 * the work and close the form. SetStatus changes the label text as the work progresses.
 */
using System;
using System.Windows.Forms;

namespace FD2Configuration
{
    internal sealed class LantronixProgressForm : Form
    {
        public event EventHandler? CancelRequested;

        private readonly Label statusLabel = new();
        private readonly ProgressBar progress = new();
        private readonly Button cancelButton = new();

        public LantronixProgressForm(string title, string initialText)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // With ControlBox off there is no title-bar close button, so the Cancel button and its
            // event are the only built-in way to ask to stop.
            ControlBox = false;
            Width = 520;
            Height = 160;

            statusLabel.Left = 12;
            statusLabel.Top = 12;
            statusLabel.Width = 480;
            statusLabel.Height = 40;
            statusLabel.Text = initialText;
            Controls.Add(statusLabel);

            progress.Left = 12;
            progress.Top = 60;
            progress.Width = 480;
            progress.Height = 18;
            progress.Style = ProgressBarStyle.Marquee;
            Controls.Add(progress);

            cancelButton.Left = 392;
            cancelButton.Top = 90;
            cancelButton.Width = 100;
            cancelButton.Height = 28;
            cancelButton.Text = "Cancel";
            // Clicking raises CancelRequested without closing the form; with no subscribers the
            // click does nothing.
            cancelButton.Click += (_, __) => CancelRequested?.Invoke(this, EventArgs.Empty);
            Controls.Add(cancelButton);
        }

        public void SetStatus(string text)
        {
            statusLabel.Text = text;
            // Refresh redraws the label at once, so the new text appears even if the UI thread
            // stays busy right after this call.
            statusLabel.Refresh();
        }
    }
}
