/*
 * Builds a dialog for choosing the startup RS232 baud rate and one Ethernet interface, then saves
 * the choices back to the main window. The constructor loads the current settings from the ini
 * file into new_param, adds one check box per interface name, and preselects the stored values.
 * The check box and combo box handlers update new_param and set need_save. On closing, a dialog
 * with changes writes new_param to the ini file and applies it to the main window's state, serial
 * port and interface combo box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace SelsaRa
{
  public class MainStartupConfig : Form
  {
    private System.ComponentModel.IContainer components = null;
    private Label LabelNicText;
    private Label label1;
    private ComboBox COM_PortBR;
    /// <summary>
    /// Holds the interface names; position i matches check box i and the 1-based NIC_INDEX i + 1.
    /// </summary>
    private string[] nameOfNics;
    private CheckBox[] interfaceCheckBoxArray;
    /// <summary>
    /// Set only by user edits, so closing without changes writes nothing.
    /// </summary>
    private bool need_save = false;
    private MainWindow.MainStartupParmsFromIniFile new_param;
    private MainWindow MW;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.LabelNicText = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.COM_PortBR = new System.Windows.Forms.ComboBox();
      this.SuspendLayout();
      // 
      // LabelNicText
      // 
      this.LabelNicText.AutoSize = true;
      this.LabelNicText.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
      this.LabelNicText.ForeColor = System.Drawing.SystemColors.WindowText;
      this.LabelNicText.Location = new System.Drawing.Point(12, 35);
      this.LabelNicText.Name = "LabelNicText";
      this.LabelNicText.Size = new System.Drawing.Size(287, 18);
      this.LabelNicText.TabIndex = 19;
      this.LabelNicText.Text = "Startup Ethernet Interface for search:";
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
      this.label1.ForeColor = System.Drawing.SystemColors.WindowText;
      this.label1.Location = new System.Drawing.Point(12, 9);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(147, 18);
      this.label1.TabIndex = 20;
      this.label1.Text = "RS232 Baud Rate:";
      // 
      // COM_PortBR
      // 
      this.COM_PortBR.FormattingEnabled = true;
      this.COM_PortBR.Location = new System.Drawing.Point(165, 7);
      this.COM_PortBR.Name = "COM_PortBR";
      this.COM_PortBR.Size = new System.Drawing.Size(81, 21);
      this.COM_PortBR.TabIndex = 21;
      // 
      // MainStartupConfig
      // 
      this.ClientSize = new System.Drawing.Size(437, 142);
      this.Controls.Add(this.COM_PortBR);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.LabelNicText);
      this.Name = "MainStartupConfig";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainStartupConfig_FormClosing);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>
    /// Creates the Main Startup configuration form
    /// </summary>
    public MainStartupConfig(string[] nics, MainWindow tMW)
    {
      InitializeComponent();
      MW = tMW;

      // new_param is filled from the ini file before any control reads NIC_INDEX or BAUDRATE from
      // it.
      MW.ReadMainStartupParmsIniFile(out new_param);


      // Check boxes start just below the interface label: with its designer values, 35 + 18 + 5 =
      // 58.
      int initialHeight = LabelNicText.Location.Y + LabelNicText.Size.Height + 5;

      nameOfNics = nics;
      interfaceCheckBoxArray = new CheckBox[nameOfNics.Length];
      int index = 0;
      try
      {
        foreach (CheckBox checkBox in interfaceCheckBoxArray)
        {
          interfaceCheckBoxArray[index] = new CheckBox();
          this.Controls.Add(interfaceCheckBoxArray[index]);
          interfaceCheckBoxArray[index].AutoSize = true;
          interfaceCheckBoxArray[index].Location = new System.Drawing.Point(10, initialHeight);
          interfaceCheckBoxArray[index].Name = nameOfNics[index];
          interfaceCheckBoxArray[index].Size = new System.Drawing.Size(80, 17);
          interfaceCheckBoxArray[index].TabIndex = 0;
          interfaceCheckBoxArray[index].Text = nameOfNics[index];
          interfaceCheckBoxArray[index].UseVisualStyleBackColor = true;

          initialHeight = initialHeight + interfaceCheckBoxArray[index].Size.Height + 5;
          // The form keeps its width and grows so the last box plus a 50-pixel margin fits; e.g.
          // the first box at 58 gives 80 + 17 + 50 = 147.
          System.Drawing.Size newSize = new System.Drawing.Size(this.Size.Width, initialHeight + interfaceCheckBoxArray[index].Size.Height + 50);
          this.Size = newSize;

          // Setting Checked here, before the handler is attached, does not mark the dialog as
          // changed.
          if (new_param.NIC_INDEX == index + 1)
          {
            interfaceCheckBoxArray[index].Checked = true;
          }

          // Must be last line - after all parameters are filled
          interfaceCheckBoxArray[index].CheckStateChanged += new EventHandler(interfaceCheckBox_CheckStateChanged);
          index++;
        }
      }
      catch
      {

      }

      // Prepare baud rate selection
      COM_PortBR.Items.Clear();
      COM_PortBR.Items.AddRange(GlobalFunctions.BaudRates);
      string baudRateValue;
      int indexConst;
      // indexConst picks the list entry matching the stored baud rate.
      GlobalFunctions.CheckBaudRate(new_param.BAUDRATE.ToString(), out baudRateValue, out indexConst);
      COM_PortBR.SelectedIndex = indexConst;
      COM_PortBR.SelectedIndexChanged += new EventHandler(COM_PortBR_SelectedIndexChanged);
     
    }


    private void interfaceCheckBox_CheckStateChanged(object sender, EventArgs e)
    {
      CheckBox senderBox = sender as CheckBox;
      if (senderBox == null) return;
      need_save = true;

      // Makes the boxes act like radio buttons that can also all be cleared, so NIC_INDEX 0 means
      // no interface.
      int index = 0;
      foreach (CheckBox ckb in interfaceCheckBoxArray)
      {
        index += 1;
        // Detached so that clearing the other boxes does not re-enter this handler.
        ckb.CheckStateChanged -= new EventHandler(interfaceCheckBox_CheckStateChanged);
        if (senderBox != ckb)
          ckb.Checked = false;
        else
          new_param.NIC_INDEX = ckb.Checked ? index : 0;
        ckb.CheckStateChanged += new EventHandler(interfaceCheckBox_CheckStateChanged);
      }
    }

    // This function is executed when the startup configuration form is closing
    private void MainStartupConfig_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (need_save)
      {
        try
        {
          string baudRateValue;
          int indexConst;
          // Converts the combo text into a baud rate and falls back to the default if conversion
          // throws.
          GlobalFunctions.CheckBaudRate(COM_PortBR.Text, out baudRateValue, out indexConst);
          new_param.BAUDRATE = Convert.ToInt32(baudRateValue);
        }
        catch
        {
          new_param.BAUDRATE = GlobalFunctions.DefaultBaudRate;
        }
        MW.WriteMainStartupParmsIniFile(new_param);
        MW.MainStartup = new_param;

        MW.ComPortClass.baud_rate = new_param.BAUDRATE;

        // NIC_INDEX is 1-based, so 0 becomes index -1, which leaves the interface combo box with
        // no selection.
        MW.NetInterfacesComboBox.SelectedIndex = new_param.NIC_INDEX - 1;
      }
    }

    private void COM_PortBR_SelectedIndexChanged(object sender, EventArgs e)
    {
      need_save = true;
    }

  }
}
