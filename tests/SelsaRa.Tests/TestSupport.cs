/*
 * Runs the tests' forms on the test thread and works them as a user would: it starts
 * MeterSimulator instances, opens SensorWindows on them, clicks controls and menu items by name,
 * runs the message loop while waiting, and answers modal dialogs. Dialogs are found by a Windows
 * Forms timer, so one opened by ShowDialog inside a click is still answered from the dialog's own
 * message loop. Parallel runs are turned off for the assembly because every test shares
 * Application.OpenForms and one message loop. Dispose closes every open form and then stops each
 * simulator it started.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>
        /// For each modal dialog seen, this holds its title, then its private msgbox_text field
        /// when the form has one, then the text of every control; tests search these entries with
        /// Contains.
        /// </summary>
        public readonly List<string> DialogTexts = new List<string>();
        public string DialogButton = null;          // null closes a dialog; else the button with this text is clicked
        public Action<Form> DialogAnswer = null;    // fills in the next dialog, which is closed after it if still open
        /// <summary>
        /// Forms passed to DialogAnswer, which are skipped on later ticks while the deferred answer
        /// is still pending. A dialog that was clicked or closed is not added, so if it is still
        /// open on the next tick it is logged and answered again.
        /// </summary>
        private readonly HashSet<Form> Answered = new HashSet<Form>();
        private readonly List<MeterSimulator> Simulators = new List<MeterSimulator>();
        /// <summary>
        /// Its ticks run on the UI thread, also while a modal dialog's loop is running, every 100
        /// ms.
        /// </summary>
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
            // Port 0 lets the operating system pick a free port, which Open reads back from
            // sim.Port.
            sim.Start(IPAddress.Loopback, port, false);
            Simulators.Add(sim);
            return sim;
        }

        public SensorWindow Open(MeterSimulator sim)
        {
            bool res;
            SensorWindow sw = new SensorWindow("127.0.0.1", sim.Port, 1, 9600, out res);
            // If the window could not connect, the failure message lists the dialogs that were
            // shown.
            Assert.True(res, string.Join(" | ", DialogTexts));
            sw.Show();
            return sw;
        }

        public static void Pump(int ms)
        {
            Pump(() => false, ms);
        }

        /// <summary>
        /// Polls about every 5 ms and checks once more after the deadline, so a condition that
        /// became true during the last sleep still counts. Pump(ms) passes a condition that never
        /// holds and so just runs the loop for the whole time.
        /// </summary>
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
            // The list is copied first because answering closes forms, which changes OpenForms
            // while it is being read.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !Answered.Contains(f)).ToList())
            {
                FieldInfo message = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                DialogTexts.Add(f.Text + " " + (message != null ? message.GetValue(f) + " " : "") + string.Join(" ", AllControls(f).Select(c => c.Text)));
                Action<Form> answer = DialogAnswer;
                if (answer != null)
                {
                    DialogAnswer = null;
                    Answered.Add(f);
                    f.BeginInvoke((Action)(() =>            // after this tick, so that the dialogs it opens are answered too
                    {
                        answer(f);
                        // A dialog the answer left open is closed afterwards.
                        if (f.Visible) f.Close();
                    }));
                    continue;
                }
                // The & that marks a mnemonic is dropped, so "&Yes" matches "Yes". When
                // DialogButton is null no button matches, and the dialog is closed.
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
            // The search goes through nested controls by Name. Single throws if none or several
            // match, and the cast throws on a control of another type.
            return (T)form.Controls.Find(name, true).Single();
        }

        // Clicks the form's control or menu item with this name (a menu item may be named by its text) as the user does
        public static void Click(Form form, string name)
        {
            // Buttons and radio buttons use PerformClick. Any other control gets its protected
            // OnClick through reflection, so its Click handlers run. Menu items are not controls,
            // so they are searched through the item trees of the form's MenuStrips.
            Control control = form.Controls.Find(name, true).SingleOrDefault();
            if (control is IButtonControl) ((IButtonControl)control).PerformClick();
            else if (control is RadioButton) ((RadioButton)control).PerformClick();
            else if (control != null) typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
            else MenuItems(form.Controls.OfType<MenuStrip>().SelectMany(m => m.Items.Cast<ToolStripItem>())).Single(i => i.Name == name || i.Text == name).PerformClick();
        }

        private static IEnumerable<ToolStripMenuItem> MenuItems(IEnumerable<ToolStripItem> items)
        {
            // Entries that are not ToolStripMenuItems, such as separators, are skipped together
            // with anything below them.
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (ToolStripMenuItem child in MenuItems(item.DropDownItems.Cast<ToolStripItem>())) yield return child;
            }
        }

        // How many times the device got this command
        public static int Sent(MeterSimulator sim, string command)
        {
            // The match is exact, so "ZQ" is not counted as "ZE". The count is taken while holding
            // a lock on the simulator instance.
            lock (sim) return sim.Commands.Count(c => c == command);
        }

        // A log file the window still writes
        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the read succeed while the window still has the file open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static T Field<T>(object target, string name)
        {
            // A missing field gives a NullReferenceException, and T must be the field's exact type
            // for the unboxing cast.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public void Dispose()
        {
            // The list is copied because closing forms changes OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                f.Close();
            }
            // The pump lets closing handlers and pending BeginInvoke calls run, so the windows
            // finish closing before the timer and their simulators stop.
            Pump(200);
            DialogTimer.Stop();
            foreach (MeterSimulator sim in Simulators) sim.Stop();
        }
    }
}
