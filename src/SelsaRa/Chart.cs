/*
 * Shows a sensor window's curves in a graph that fills the form, with the title hidden, and
 * colours them in the order they are passed. ResetChart acts through the window it was built with:
 * it clears the shared curve objects and sets that window's FirstPointFlag, which
 * AddNewDataOnChart reads to restart its clock.
 */
using System.Drawing;
using System.Windows.Forms;
using ZedGraph;

namespace SelsaRa
{
    // Graph window of a sensor window's curves
    public class Chart : Form
    {
        public ZedGraphControl myGraphControl = new ZedGraphControl();
        private SensorWindow SW;
        private static readonly Color[] CurveColors = { Color.Blue, Color.Green, Color.DarkOrange, Color.Red, Color.Purple };

        public Chart(SensorWindow sw, params LineItem[] curves)
        {
            SW = sw;
            Text = "Chart: " + sw.Text;
            ClientSize = new Size(640, 400);
            myGraphControl.Dock = DockStyle.Fill;
            myGraphControl.GraphPane.Title.IsVisible = false;
            for (int i = 0; i < curves.Length; i++)
            {
                // With more than five curves the colours repeat, so the sixth is blue again.
                curves[i].Color = CurveColors[i % CurveColors.Length];
                myGraphControl.GraphPane.CurveList.Add(curves[i]);
            }
            Controls.Add(myGraphControl);
        }

        // Empties the curves; the time axis starts again with the next point
        public void ResetChart()
        {
            foreach (LineItem curve in myGraphControl.GraphPane.CurveList)
            {
                curve.Clear();
            }
            SW.FirstPointFlag = true;
        }
    }
}
