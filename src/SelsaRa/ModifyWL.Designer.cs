namespace SelsaRa
{
    partial class ModifyWL
    {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModifyWL));
            this.WavelengthGroupBox = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.Cancel_Button1 = new System.Windows.Forms.Button();
            this.EditWL_TextBox = new System.Windows.Forms.TextBox();
            this.ChangeWL_button = new System.Windows.Forms.Button();
            this.MinWL = new System.Windows.Forms.Label();
            this.MaxWL = new System.Windows.Forms.Label();
            this.WaveLengthScrollBar = new System.Windows.Forms.HScrollBar();
            this.RemoveWantedWL_GroupBox = new System.Windows.Forms.GroupBox();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.ListOf_WL_ListBox = new System.Windows.Forms.ListBox();
            this.Cancel_Button2 = new System.Windows.Forms.Button();
            this.WavelengthGroupBox.SuspendLayout();
            this.RemoveWantedWL_GroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // WavelengthGroupBox
            // 
            this.WavelengthGroupBox.Controls.Add(this.label1);
            this.WavelengthGroupBox.Controls.Add(this.Cancel_Button1);
            this.WavelengthGroupBox.Controls.Add(this.EditWL_TextBox);
            this.WavelengthGroupBox.Controls.Add(this.ChangeWL_button);
            this.WavelengthGroupBox.Controls.Add(this.MinWL);
            this.WavelengthGroupBox.Controls.Add(this.MaxWL);
            this.WavelengthGroupBox.Controls.Add(this.WaveLengthScrollBar);
            this.WavelengthGroupBox.Location = new System.Drawing.Point(12, 12);
            this.WavelengthGroupBox.Name = "WavelengthGroupBox";
            this.WavelengthGroupBox.Size = new System.Drawing.Size(558, 160);
            this.WavelengthGroupBox.TabIndex = 75;
            this.WavelengthGroupBox.TabStop = false;
            this.WavelengthGroupBox.Text = "Name Action for Wavelength";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.label1.Location = new System.Drawing.Point(290, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(28, 15);
            this.label1.TabIndex = 80;
            this.label1.Text = " nm";
            // 
            // Cancel_Button1
            // 
            this.Cancel_Button1.Location = new System.Drawing.Point(249, 90);
            this.Cancel_Button1.Name = "Cancel_Button1";
            this.Cancel_Button1.Size = new System.Drawing.Size(122, 27);
            this.Cancel_Button1.TabIndex = 77;
            this.Cancel_Button1.Text = "Cancel";
            this.Cancel_Button1.UseVisualStyleBackColor = true;
            this.Cancel_Button1.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // EditWL_TextBox
            // 
            this.EditWL_TextBox.Location = new System.Drawing.Point(185, 19);
            this.EditWL_TextBox.Name = "EditWL_TextBox";
            this.EditWL_TextBox.Size = new System.Drawing.Size(99, 20);
            this.EditWL_TextBox.TabIndex = 79;
            this.EditWL_TextBox.TextChanged += new System.EventHandler(this.EditWL_TextBox_TextChanged_1);
            this.EditWL_TextBox.Leave += new System.EventHandler(this.EditWL_TextBox_Leave);
            // 
            // ChangeWL_button
            // 
            this.ChangeWL_button.Location = new System.Drawing.Point(112, 90);
            this.ChangeWL_button.Name = "ChangeWL_button";
            this.ChangeWL_button.Size = new System.Drawing.Size(122, 27);
            this.ChangeWL_button.TabIndex = 76;
            this.ChangeWL_button.Text = "OK";
            this.ChangeWL_button.UseVisualStyleBackColor = true;
            this.ChangeWL_button.Click += new System.EventHandler(this.ChangeWL_button_Click);
            // 
            // MinWL
            // 
            this.MinWL.AutoSize = true;
            this.MinWL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.MinWL.Location = new System.Drawing.Point(8, 52);
            this.MinWL.Name = "MinWL";
            this.MinWL.Size = new System.Drawing.Size(54, 15);
            this.MinWL.TabIndex = 78;
            this.MinWL.Text = "MAX nm";
            // 
            // MaxWL
            // 
            this.MaxWL.AutoSize = true;
            this.MaxWL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.MaxWL.Location = new System.Drawing.Point(498, 53);
            this.MaxWL.Name = "MaxWL";
            this.MaxWL.Size = new System.Drawing.Size(54, 15);
            this.MaxWL.TabIndex = 77;
            this.MaxWL.Text = "MAX nm";
            // 
            // WaveLengthScrollBar
            // 
            this.WaveLengthScrollBar.Location = new System.Drawing.Point(65, 48);
            this.WaveLengthScrollBar.Name = "WaveLengthScrollBar";
            this.WaveLengthScrollBar.Size = new System.Drawing.Size(430, 21);
            this.WaveLengthScrollBar.TabIndex = 76;
            this.WaveLengthScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.WaveLengthScrollBar_Scroll);
            // 
            // RemoveWantedWL_GroupBox
            // 
            this.RemoveWantedWL_GroupBox.Controls.Add(this.RemoveButton);
            this.RemoveWantedWL_GroupBox.Controls.Add(this.ListOf_WL_ListBox);
            this.RemoveWantedWL_GroupBox.Controls.Add(this.Cancel_Button2);
            this.RemoveWantedWL_GroupBox.Location = new System.Drawing.Point(12, 184);
            this.RemoveWantedWL_GroupBox.Name = "RemoveWantedWL_GroupBox";
            this.RemoveWantedWL_GroupBox.Size = new System.Drawing.Size(264, 138);
            this.RemoveWantedWL_GroupBox.TabIndex = 78;
            this.RemoveWantedWL_GroupBox.TabStop = false;
            this.RemoveWantedWL_GroupBox.Text = "Name of  Wavelength";
            // 
            // RemoveButton
            // 
            this.RemoveButton.Enabled = false;
            this.RemoveButton.Location = new System.Drawing.Point(94, 39);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(122, 27);
            this.RemoveButton.TabIndex = 82;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new System.EventHandler(this.ChangeWL_button_Click);
            // 
            // ListOf_WL_ListBox
            // 
            this.ListOf_WL_ListBox.FormattingEnabled = true;
            this.ListOf_WL_ListBox.Items.AddRange(new object[] {
            "9999",
            "2",
            "3",
            "4",
            "5",
            "6"});
            this.ListOf_WL_ListBox.Location = new System.Drawing.Point(11, 19);
            this.ListOf_WL_ListBox.Name = "ListOf_WL_ListBox";
            this.ListOf_WL_ListBox.Size = new System.Drawing.Size(61, 95);
            this.ListOf_WL_ListBox.TabIndex = 81;
            this.ListOf_WL_ListBox.Click += new System.EventHandler(this.ListOf_WL_ListBox_Click);
            // 
            // Cancel_Button2
            // 
            this.Cancel_Button2.Location = new System.Drawing.Point(94, 72);
            this.Cancel_Button2.Name = "Cancel_Button2";
            this.Cancel_Button2.Size = new System.Drawing.Size(122, 27);
            this.Cancel_Button2.TabIndex = 80;
            this.Cancel_Button2.Text = "Cancel";
            this.Cancel_Button2.UseVisualStyleBackColor = true;
            this.Cancel_Button2.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ModifyWL
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(582, 357);
            this.Controls.Add(this.RemoveWantedWL_GroupBox);
            this.Controls.Add(this.WavelengthGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ModifyWL";
            this.Text = "ModifyWL";
            this.WavelengthGroupBox.ResumeLayout(false);
            this.WavelengthGroupBox.PerformLayout();
            this.RemoveWantedWL_GroupBox.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox WavelengthGroupBox;
        private System.Windows.Forms.Label MinWL;
        private System.Windows.Forms.Label MaxWL;
        private System.Windows.Forms.HScrollBar WaveLengthScrollBar;
        private System.Windows.Forms.TextBox EditWL_TextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button ChangeWL_button;
        private System.Windows.Forms.Button Cancel_Button1;
        private System.Windows.Forms.GroupBox RemoveWantedWL_GroupBox;
        private System.Windows.Forms.Button Cancel_Button2;
        private System.Windows.Forms.ListBox ListOf_WL_ListBox;
        private System.Windows.Forms.Button RemoveButton;
    }
}
