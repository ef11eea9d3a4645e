using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceSimulator;
using SelsaRa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaRa.Tests
{
    // Starts the meter stand-in, opens sensor windows on it, pumps the message loop and answers modal dialogs
    public class TestSupport : IDisposable
    {
        public readonly List<string> DialogTexts = new List<string>();
        public string DialogButton = null;          // null closes a dialog; else the button with this text is clicked
        private readonly List<MeterSimulator> Simulators = new List<MeterSimulator>();
        private readonly System.Windows.Forms.Timer DialogTimer = new System.Windows.Forms.Timer { Interval = 100 };

        public TestSupport()
        {
            GlobalFunctions.DebugModeEn = false;
            DialogTimer.Tick += (s, e) => AnswerDialogs();
            DialogTimer.Start();
        }

        public MeterSimulator StartSimulator(string deviceCode, string head, int port = 0)
        {
            MeterSimulator sim = new MeterSimulator(deviceCode, head);
            sim.Start(IPAddress.Loopback, port, false);
            Simulators.Add(sim);
            return sim;
        }

        public SensorWindow Open(MeterSimulator sim)
        {
            bool res;
            SensorWindow sw = new SensorWindow("127.0.0.1", sim.Port, 1, 9600, out res);
            Assert.True(res, string.Join(" | ", DialogTexts));
            sw.Show();
            return sw;
        }

        public static void Pump(int ms)
        {
            Pump(() => false, ms);
        }

        public static bool Pump(Func<bool> until, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(5);
            }
            return until();
        }

        private void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                FieldInfo message = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                DialogTexts.Add(f.Text + " " + (message != null ? message.GetValue(f) + " " : "") + string.Join(" ", AllControls(f).Select(c => c.Text)));
                Button button = AllControls(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == DialogButton);
                if (button != null) button.PerformClick();
                else f.Close();
            }
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c)) yield return child;
            }
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                                 .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return m.Invoke(target, args);
        }

        public static void Click(object target, string handler)
        {
            Call(target, handler, target, EventArgs.Empty);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                f.Close();
            }
            Pump(200);
            DialogTimer.Stop();
            foreach (MeterSimulator sim in Simulators) sim.Stop();
        }
    }
}
