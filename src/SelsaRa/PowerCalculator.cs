/*
 * Shows a small calculator of the power carried off by cooling water, heat capacity times flow
 * times the outlet-minus-inlet temperature, starting from the values it was opened with. Every
 * edit to either box recomputes the result at once, and text that does not parse as a number shows
 * "--".
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelsaRa
{
    // Laser power carried off by the cooling water of a water-flow meter head
    class PowerCalculator : Form
    {
        private const double WaterHeatCapacity = 4186.0;   // J/(kg*K), water at 1 kg/l
        private TextBox FlowTextBox;
        private TextBox DeltaTTextBox;
        private Label PowerLabel;

        public PowerCalculator(double flow, double deltaT)
        {
            Text = "Calculator";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(260, 100);
            FlowTextBox = new TextBox { Name = "FlowTextBox", Location = new Point(130, 10), Size = new Size(110, 20), Text = flow.ToString("0.000") };
            DeltaTTextBox = new TextBox { Name = "DeltaTTextBox", Location = new Point(130, 40), Size = new Size(110, 20), Text = deltaT.ToString("0.000") };
            PowerLabel = new Label { Name = "PowerLabel", Location = new Point(10, 72), AutoSize = true };
            Controls.Add(new Label { Text = "Flow (l/min):", Location = new Point(10, 13), AutoSize = true });
            Controls.Add(new Label { Text = "T:Out-In (°C):", Location = new Point(10, 43), AutoSize = true });
            Controls.AddRange(new Control[] { FlowTextBox, DeltaTTextBox, PowerLabel });
            FlowTextBox.TextChanged += Recalculate;
            DeltaTTextBox.TextChanged += Recalculate;
            // Run once here so the label is filled before any edit.
            Recalculate(this, EventArgs.Empty);
        }

        private void Recalculate(object sender, EventArgs e)
        {
            try
            {
                // Flow is divided by 60 to give kilograms per second at 1 kg per litre; example: 2
                // l/min and 3 °C give 4186 × 2 / 60 × 3 = 418.6 W. Numbers parse in the current
                // culture, as ToString wrote them.
                double power = WaterHeatCapacity * Convert.ToDouble(FlowTextBox.Text) / 60.0 * Convert.ToDouble(DeltaTTextBox.Text);
                PowerLabel.Text = "Power: " + GlobalFunctions.EngineeringFormat(power, 0) + "W";
            }
            catch
            {
                PowerLabel.Text = "Power: --";
            }
        }
    }
}
