using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EvnoBex.Tests
{
    /// <summary>
    /// Answers, from a background thread, the message boxes that a call opens on the test's own
    /// thread, one answer a box in turn, and gives back their captions.
    /// </summary>
    static class Dialogs
    {
        public static List<string> Answer(Action call, params DialogResult[] answers) => Answer(call, box => { }, answers);

        /// <summary>The same, calling seen with each box while it is still open.</summary>
        public static List<string> Answer(Action call, Action<Form> seen, params DialogResult[] answers)
        {
            var captions = new List<string>();
            var open = Application.OpenForms.Cast<Form>().ToList();
            var answering = new Thread(() => {
                foreach (DialogResult answer in answers)
                {
                    Form box = null;
                    for (int tries = 0; box == null && tries < 200; tries++)
                    {
                        Thread.Sleep(50);
                        try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !open.Contains(f)); }
                        catch (InvalidOperationException) { }
                    }
                    if (box == null) return;
                    open.Add(box);
                    box.Invoke(new Action(() => {
                        captions.Add(box.Text);
                        seen(box);
                        box.DialogResult = answer;
                    }));
                }
            }) { IsBackground = true };
            answering.Start();
            call();
            answering.Join(2000);
            return captions;
        }
    }
}
