namespace SelsaRa
{
    partial class ZeroingForm
    {
        private System.Windows.Forms.Button StartZeroingButton;
        private System.Windows.Forms.Button SaveZeroingButton;
        private System.Windows.Forms.Button ExitZeroingButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label ZeroingStatusLabel;
        private System.Windows.Forms.Label TimerLabel;
        private System.Windows.Forms.Label TimerLabelMes;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ZeroingForm));
            this.StartZeroingButton = new System.Windows.Forms.Button();
            this.SaveZeroingButton = new System.Windows.Forms.Button();
            this.ExitZeroingButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.ZeroingStatusLabel = new System.Windows.Forms.Label();
            this.TimerLabel = new System.Windows.Forms.Label();
            this.TimerLabelMes = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // StartZeroingButton
            // 
            this.StartZeroingButton.Location = new System.Drawing.Point(107, 90);
            this.StartZeroingButton.Name = "StartZeroingButton";
            this.StartZeroingButton.Size = new System.Drawing.Size(75, 23);
            this.StartZeroingButton.TabIndex = 0;
            this.StartZeroingButton.Text = "Start";
            this.StartZeroingButton.UseVisualStyleBackColor = true;
            this.StartZeroingButton.Click += new System.EventHandler(this.StartZeroingButton_Click);
            // 
            // SaveZeroingButton
            // 
            this.SaveZeroingButton.Location = new System.Drawing.Point(188, 90);
            this.SaveZeroingButton.Name = "SaveZeroingButton";
            this.SaveZeroingButton.Size = new System.Drawing.Size(75, 23);
            this.SaveZeroingButton.TabIndex = 1;
            this.SaveZeroingButton.Text = "Save";
            this.SaveZeroingButton.UseVisualStyleBackColor = true;
            this.SaveZeroingButton.Click += new System.EventHandler(this.SaveZeroingButton_Click);
            // 
            // ExitZeroingButton
            // 
            this.ExitZeroingButton.Location = new System.Drawing.Point(269, 90);
            this.ExitZeroingButton.Name = "ExitZeroingButton";
            this.ExitZeroingButton.Size = new System.Drawing.Size(75, 23);
            this.ExitZeroingButton.TabIndex = 2;
            this.ExitZeroingButton.Text = "Exit";
            this.ExitZeroingButton.UseVisualStyleBackColor = true;
            this.ExitZeroingButton.Click += new System.EventHandler(this.ExitZeroingButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.label1.ForeColor = System.Drawing.Color.Red;
            this.label1.Location = new System.Drawing.Point(116, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(228, 18);
            this.label1.TabIndex = 3;
            this.label1.Text = "Turn off laser before zeroing.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(95, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(295, 18);
            this.label2.TabIndex = 4;
            this.label2.Text = "Note:zeroing takes about 30 seconds.";
            // 
            // ZeroingStatusLabel
            // 
            this.ZeroingStatusLabel.AutoSize = true;
            this.ZeroingStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.ZeroingStatusLabel.ForeColor = System.Drawing.Color.MediumBlue;
            this.ZeroingStatusLabel.Location = new System.Drawing.Point(153, 42);
            this.ZeroingStatusLabel.Name = "ZeroingStatusLabel";
            this.ZeroingStatusLabel.Size = new System.Drawing.Size(116, 18);
            this.ZeroingStatusLabel.TabIndex = 5;
            this.ZeroingStatusLabel.Text = "Zeroing status";
            // 
            // TimerLabel
            // 
            this.TimerLabel.AutoSize = true;
            this.TimerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.TimerLabel.ForeColor = System.Drawing.Color.MediumBlue;
            this.TimerLabel.Location = new System.Drawing.Point(268, 62);
            this.TimerLabel.Name = "TimerLabel";
            this.TimerLabel.Size = new System.Drawing.Size(26, 18);
            this.TimerLabel.TabIndex = 6;
            this.TimerLabel.Text = "00";
            // 
            // TimerLabelMes
            // 
            this.TimerLabelMes.AutoSize = true;
            this.TimerLabelMes.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.TimerLabelMes.ForeColor = System.Drawing.Color.MediumBlue;
            this.TimerLabelMes.Location = new System.Drawing.Point(153, 62);
            this.TimerLabelMes.Name = "TimerLabelMes";
            this.TimerLabelMes.Size = new System.Drawing.Size(115, 18);
            this.TimerLabelMes.TabIndex = 7;
            this.TimerLabelMes.Text = "Elapsed Time:";
            // 
            // ZeroingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(454, 128);
            this.Controls.Add(this.TimerLabelMes);
            this.Controls.Add(this.TimerLabel);
            this.Controls.Add(this.ZeroingStatusLabel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ExitZeroingButton);
            this.Controls.Add(this.SaveZeroingButton);
            this.Controls.Add(this.StartZeroingButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ZeroingForm";
            this.Text = "Zeroing";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
