/*
 * Shows a fixed-size About dialog with the program version and the sensor window's AboutText, and
 * an OK button that closes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelsaRa
{
    class AboutMainWindow : Form
    {
        public AboutMainWindow(SensorWindow sw)
        {
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            Label info = new Label
            {
                Name = "AboutLabel",
                AutoSize = true,
                Location = new Point(12, 12),
                Text = "SelsaRa " + typeof(MainWindow).Assembly.GetName().Version + "\n\n" + sw.AboutText.Replace("\n\r", "\n")
            };
            // The button sits 24 pixels below the label's preferred height, so longer text pushes
            // it down.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(12, info.PreferredHeight + 24) };
            ok.Click += (s, e) => Close();
            Controls.Add(info);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
