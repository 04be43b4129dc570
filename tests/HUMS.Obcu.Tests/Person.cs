/*
 * Stands in for a person at the screen. It polls the open WinForms windows until a visible one
 * with exactly the given caption has a button with the given text, then clicks that button on the
 * window's own thread. Tests call it after starting a job that raises message boxes, once per box,
 * in the order the boxes appear.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace HUMS.Obcu.Tests
{
    /// <summary>
    /// A person at the screen (under Xvfb): waits for a WinForms window with the caption given and clicks one
    /// of its buttons.
    /// </summary>
    public static class Person
    {
        public static void Click(string caption, string button = "OK", int timeoutSeconds = 60)
        {
            DateTime limit = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < limit)
            {
                List<Form> forms = new List<Form>();
                try
                {
                    // The open-forms collection can change while another thread opens or closes a
                    // window; a failed copy is skipped and tried again on the next pass.
                    foreach (Form f in Application.OpenForms) forms.Add(f);
                }
                catch (InvalidOperationException)
                {
                }
                foreach (Form form in forms)
                {
                    Button target = form != null && form.Visible && form.Text == caption ? Find(form, button) : null;
                    if (target != null)
                    {
                        // BeginInvoke runs the click on the thread that owns the form and returns
                        // without waiting for it to happen.
                        form.BeginInvoke((MethodInvoker)(() => target.PerformClick()));
                        return;
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no window '" + caption + "' with a button '" + button + "'");
        }

        static Button Find(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                // Ampersands mark access keys in button text, so they are dropped before
                // comparing; the search goes depth first through nested containers.
                if (c is Button && c.Text.Replace("&", "") == text) return (Button)c;
                Button inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
