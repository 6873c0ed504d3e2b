using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Support
{
    /// <summary>
    /// Answers the modal forms (message boxes included) that an action opens on the test thread: each
    /// newly shown form gets the next answer, run inside the form's own modal loop. After the time limit
    /// every form still open is closed and the test fails, so no test waits on a dialog for ever.
    /// </summary>
    public static class DialogDriver
    {
        public static readonly TimeSpan DefaultTimeLimit = TimeSpan.FromSeconds(30);

        public static void Run(Action action, params Action<Form>[] answers)
        {
            Run(DefaultTimeLimit, action, answers);
        }

        /// <summary>
        /// As Run, but the forms that closesItself picks (a progress window) take no answer; such a
        /// form fails the test only if it is still open at the time limit.
        /// </summary>
        public static void Run(Func<Form, bool> closesItself, Action action, params Action<Form>[] answers)
        {
            Run(DefaultTimeLimit, closesItself, action, answers);
        }

        public static void Run(TimeSpan timeLimit, Action action, params Action<Form>[] answers)
        {
            Run(timeLimit, form => false, action, answers);
        }

        /// <summary>
        /// Fails when a form appears with no answer left, when an answer throws, when forms are still
        /// open at the time limit, or when fewer forms appeared than answers were given.
        /// </summary>
        private static void Run(TimeSpan timeLimit, Func<Form, bool> closesItself, Action action, params Action<Form>[] answers)
        {
            var before = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var seen = new HashSet<Form>(before);
            var failures = new List<string>();
            var next = 0;
            var deadline = DateTime.UtcNow + timeLimit;
            using (var timer = new Timer { Interval = 50 })
            {
                // A WinForms timer ticks inside every modal loop of this thread. Answers and closes are
                // posted to the form rather than run in the tick, so a dialog they open gets its own ticks.
                timer.Tick += (s, e) =>
                {
                    var expired = DateTime.UtcNow > deadline;
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (before.Contains(form) || !form.Visible || !form.IsHandleCreated)
                        {
                            continue;
                        }

                        if (expired)
                        {
                            failures.Add("Still open at the time limit: '" + form.Text + "'.");
                            before.Add(form);
                            form.BeginInvoke((Action)(() => Close(form)));
                            continue;
                        }

                        if (closesItself(form) || !seen.Add(form))
                        {
                            continue;
                        }

                        if (next >= answers.Length)
                        {
                            failures.Add("Unexpected form '" + form.Text + "'.");
                            form.BeginInvoke((Action)(() => Close(form)));
                            continue;
                        }

                        var answer = answers[next++];
                        form.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                answer(form);
                            }
                            catch (Exception ex)
                            {
                                failures.Add("Answer to '" + form.Text + "' failed: " + ex);
                                Close(form);
                            }
                        }));
                    }
                };
                timer.Start();
                try
                {
                    action();
                }
                finally
                {
                    timer.Stop();
                }
            }

            if (next < answers.Length)
            {
                failures.Add(answers.Length + " forms were expected, " + next + " appeared.");
            }

            Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
        }

        /// <summary>
        /// The control with this Name anywhere in the form.
        /// </summary>
        public static T Find<T>(Form form, string name) where T : Control
        {
            return form.Controls.Find(name, true).OfType<T>().Single();
        }

        /// <summary>
        /// Clicks the button showing this text; an access-key '&amp;' is ignored.
        /// </summary>
        public static void Click(Form form, string buttonText)
        {
            Descendants(form).OfType<Button>().Single(b => b.Text.Replace("&", string.Empty) == buttonText).PerformClick();
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                {
                    yield return grandChild;
                }
            }
        }

        /// <summary>
        /// A form that refuses to close (a running job's confirmation) is disposed instead.
        /// </summary>
        private static void Close(Form form)
        {
            form.Close();
            if (!form.IsDisposed && form.Visible)
            {
                form.Dispose();
            }
        }
    }
}
