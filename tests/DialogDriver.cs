using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// Answers, in order, the file dialogs and message boxes that the code under test opens,
    /// as a person would: it types a file name, or presses a button.
    /// </summary>
    internal class DialogDriver : IDisposable
    {
        /// <summary>
        /// One answer per dialog, used in the order the dialogs appear; an answer is never reused.
        /// </summary>
        private readonly Queue<Action<Form>> steps;
        private readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// A WinForms timer ticks only through the message loop of the thread that made it, so the
        /// driver must be constructed on the thread that shows the dialogs.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

        /// <summary>The file name each file dialog proposed, and each message box's caption</summary>
        public readonly List<string> Seen = new List<string>();

        public DialogDriver(params Action<Form>[] answers)
        {
            steps = new Queue<Action<Form>>(answers);
            timer.Tick += (sender, e) => AnswerOpenDialogs();
            timer.Start();
        }

        public int Unanswered { get { return steps.Count; } }

        private void AnswerOpenDialogs()
        {
            // A dialog shown again is a new question
            answered.RemoveWhere(form => !form.Visible);
            // A snapshot, so forms that open or close while the steps run do not change the
            // collection being walked.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                string kind = form.GetType().Name;
                // Only the two dialog kinds are answered, and each visible form only once. Other
                // forms, and dialogs left after the answers run out, are left alone.
                if (steps.Count == 0 || answered.Contains(form) || !form.Visible || (kind != "DialogForm" && kind != "MessageBoxForm"))
                {
                    continue;
                }
                answered.Add(form);
                ComboBox name = FileNameBox(form);
                // A file dialog is recorded by the file name it proposes; a message box has no
                // editable combo box, so its caption is recorded.
                Seen.Add(name != null ? name.Text : form.Text);
                Action<Form> step = steps.Dequeue();
                // Queued rather than run here, so a click that opens the next modal dialog does
                // not block inside this Tick handler.
                form.BeginInvoke(step, form);
            }
        }

        private static ComboBox FileNameBox(Form form)
        {
            // Null when the form has no editable combo box, as with a message box.
            return form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
        }

        /// <summary>Press the button with this text</summary>
        public static Action<Form> Press(string button)
        {
            // First throws when no button has this text, and the exception is raised on the GUI
            // thread.
            return form => form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary>Type this file name and accept it</summary>
        public static Action<Form> Choose(string fileName)
        {
            return form =>
            {
                FileNameBox(form).Text = fileName;
                form.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            };
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        /// <summary>Run the code on a thread of its own, as a WinForms program's main thread</summary>
        public static T OnGuiThread<T>(Func<T> code)
        {
            T result = default(T);
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { result = code(); }
                catch (Exception e) { failure = e; }
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After one minute the wait ends with a TimeoutException, but the GUI thread is not
            // stopped.
            if (!thread.Join(TimeSpan.FromMinutes(1)))
            {
                throw new TimeoutException("The dialogs were not answered");
            }
            if (failure != null)
            {
                // The failure is kept as InnerException, so its type and stack trace survive.
                throw new Exception("On the GUI thread: " + failure.Message, failure);
            }
            return result;
        }
    }
}
