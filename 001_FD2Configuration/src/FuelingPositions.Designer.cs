/*
 * Builds the dialog's controls: a grid docked across the top, with OK and Cancel buttons at fixed
 * positions below it, wired to the click handlers.
 */
namespace FD2Configuration
{
    partial class FuelingPositions
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView positionsGrid;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;

        protected override void Dispose(bool disposing)
        {
            // The component container is released only on an explicit dispose.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.positionsGrid = new System.Windows.Forms.DataGridView();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();

            // positionsGrid
            this.positionsGrid.Dock = System.Windows.Forms.DockStyle.Top;
            this.positionsGrid.Height = 360;
            this.positionsGrid.Name = "positionsGrid";
            this.positionsGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;

            // okButton
            this.okButton.Text = "OK";
            this.okButton.Width = 100;
            this.okButton.Top = 370;
            this.okButton.Left = 10;
            this.okButton.Click += OkButton_Click;

            // cancelButton
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Width = 100;
            this.cancelButton.Top = 370;
            this.cancelButton.Left = 120;
            this.cancelButton.Click += CancelButton_Click;

            // Form
            this.Controls.Add(positionsGrid);
            this.Controls.Add(okButton);
            this.Controls.Add(cancelButton);
            this.Text = "Fueling Positions";
            this.Width = 900;
            this.Height = 500;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        }
        #endregion
    }
}
