/*
 * Feeds measurements to the sensor window's chart curves and opens the chart window. Points go
 * into the curve objects whether or not a chart is open, timed in seconds from the first point
 * after FirstPointFlag was set, and each whole second keeps at most MaxPoinInSecond of them; an
 * open chart is only asked to repaint.
 */
using System;
using System.Windows.Forms;
using ZedGraph;

namespace SelsaRa
{
    public partial class SensorWindow
    {
        /// <summary>
        /// Whole second of chart time that ChartPointsInSecond counts; -1 forces a fresh count at
        /// the first point.
        /// </summary>
        private int ChartSecond = -1;
        private int ChartPointsInSecond = 0;

        // Column headers of the rows PrepareAndPrintData writes; the row times count from here
        private void WriteHeaderToLogFiles()
        {
            StartTime = DateTime.Now;
            bool wm = currentSensor.Type == SensorType.WM;
            if (SensorDataFileCSV != null && !BinaryStreamRuns)        // a binary stream has its own header
            {
                // A WM head gets five columns; any other head gets time, value and unit.
                SensorDataFileCSV.WriteLine(wm ? "Time(s),T_IN(°C),T_OUT(°C),Flow(l/min),Power(W)" : "Time(s),Value,Unit");
            }
            if (DebugDataFileCSV != null)
            {
                DebugDataFileCSV.WriteLine(wm ? "Time(s),Power(W),TriggerLevel,T_IN(°C),T_OUT(°C),StartFreq,Flow(l/min),ADC_OutOfRange,StartRaw,Temperature,ADC_Value,RamTemperature"
                                              : "Time(s),Value,Unit");
            }
        }

        private void AddNewDataOnChart(double value)
        {
            AddNewDataOnChart(new LineItem[] { PowerLine }, new double[] { value });
        }

        private void AddNewDataOnChart(double power, double flow, double tIn, double tOut, double tDelta)
        {
            AddNewDataOnChart(new LineItem[] { PowerLine, FlowRateLine, TempInLine, TempOutLine, TempDeltaLine }, new double[] { power, flow, tIn, tOut, tDelta });
        }

        private void AddNewDataOnChart(LineItem[] lines, double[] values)
        {
            // Any exception while adding is swallowed and the point is lost.
            try
            {
                DateTime now = DateTime.Now;
                if (FirstPointFlag)
                {
                    FirstPointFlag = false;
                    StartGraph = now;
                    ChartSecond = -1;
                }
                // Example: a point 3.7 s after StartGraph falls in second 3; with MaxPoinInSecond
                // 200 the 201st point of that second and later ones are dropped.
                double x = now.Subtract(StartGraph).TotalSeconds;
                if ((int)x != ChartSecond)
                {
                    ChartSecond = (int)x;
                    ChartPointsInSecond = 0;
                }
                if (ChartPointsInSecond++ >= MaxPoinInSecond)
                {
                    return;
                }
                // lines and values pair up by index, so both arrays need the same order and
                // length.
                for (int i = 0; i < lines.Length; i++)
                {
                    lines[i].AddPoint(x, values[i]);
                }
                if (GraphsChartOpenned)
                {
                    GraphsChart.myGraphControl.Invalidate();
                }
            }
            catch { }
        }

        private void AllPointsCheckBox_Click(object sender, EventArgs e)
        {
            // Ticked lifts the per-second cap; unticked sets it back to 200.
            MaxPoinInSecond = AllPointsCheckBox.Checked ? int.MaxValue : 200;
        }

        private void OpenChart_Click(object sender, EventArgs e)
        {
            // A new Chart is built on each click over the same curve objects, so points already
            // gathered show at once; the button stays disabled until it closes, so only one chart
            // is open at a time.
            GraphsChart = (currentSensor.Type == SensorType.WM)
                ? new Chart(this, PowerLine, FlowRateLine, TempInLine, TempOutLine, TempDeltaLine)
                : new Chart(this, PowerLine);
            GraphsChart.FormClosed += (s, a) =>
            {
                GraphsChartOpenned = false;
                OpenChartButton.Enabled = true;
            };
            GraphsChartOpenned = true;
            OpenChartButton.Enabled = false;
            GraphsChart.Show();
        }
    }
}
