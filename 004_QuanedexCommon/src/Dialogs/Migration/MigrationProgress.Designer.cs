namespace Quanedex.Common.Dialogs.Migration
{
    public class MigrationProgress : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ProgressBar Progress;
        private System.Windows.Forms.Button Cancel;
        private System.Windows.Forms.Label StatusLabel;

        public MigrationProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The work which is done by focus cancellation
        /// </summary>
        public System.Action CancelAction { get; set; }

        public void SetProgress(int? progress, string status)
        {
            StatusLabel.Text = status;
            if (progress != null)
            {
                int value = progress.Value;
                if (value < 0)
                    value = 0;
                if (value > 100)
                    value = 100;
                this.Progress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                this.Progress.Minimum = 0;
                this.Progress.Maximum = 100;
                this.Progress.Value = value;
            }
            else
            {
                this.Progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            }
        }

        private void Cancel_Click(object sender, System.EventArgs e)
        {
            this.CancelAction?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Progress = new System.Windows.Forms.ProgressBar();
            this.Cancel = new System.Windows.Forms.Button();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // Progress
            //
            this.Progress.Location = new System.Drawing.Point(13, 63);
            this.Progress.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Progress.Name = "Progress";
            this.Progress.Size = new System.Drawing.Size(581, 20);
            this.Progress.TabIndex = 0;
            //
            // Cancel
            //
            this.Cancel.Location = new System.Drawing.Point(409, 93);
            this.Cancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(185, 40);
            this.Cancel.TabIndex = 1;
            this.Cancel.Text = "Abbrechen";
            this.Cancel.UseVisualStyleBackColor = true;
            this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
            //
            // StatusLabel
            //
            this.StatusLabel.Location = new System.Drawing.Point(13, 13);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(581, 45);
            this.StatusLabel.TabIndex = 2;
            this.StatusLabel.Text = "- Platzhalter -";
            this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            //
            // MigrationProgress
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(607, 147);
            this.ControlBox = false;
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.Progress);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MigrationProgress";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Lohnabzug";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
