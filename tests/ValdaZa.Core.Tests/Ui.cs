/*
 * Keeps one background STA thread with a running message loop and sends work to it through its
 * synchronization context, either waiting (Run) or not (Post). Field and Call reach members by
 * reflection, and WaitUntil polls a condition against a deadline. Answer combines WaitUntil with a
 * search of the control tree by All to press a dialog's button.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ValdaZa.Core.Tests
{
    /// <summary>
    /// One UI thread for the window tests, and helpers to reach a form's parts and answer its dialogs.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Created once, on first use. Making a Control installs the Windows Forms synchronization
        /// context on the new thread, and that context is captured before Application.Run starts
        /// pumping messages; the caller waits on the event until it is set. STA is required for
        /// Windows Forms dialogs, and a background thread does not keep the test process alive.
        /// </summary>
        private static readonly Lazy<SynchronizationContext> _context = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                using (new Control()) { }
                context = SynchronizationContext.Current;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        });

        public static T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            // Send blocks until the action has run on the UI thread. Any exception is caught there
            // and rethrown on the caller, wrapped in TargetInvocationException with the original
            // as its inner exception.
            _context.Value.Send(_ => { try { result = action(); } catch (Exception ex) { error = ex; } }, null);
            if (error != null) throw new TargetInvocationException(error);
            return result;
        }

        public static void Run(Action action) { Run(() => { action(); return 0; }); }

        /// <summary>Starts the action on the UI thread without waiting, for calls that open modal dialogs.</summary>
        public static void Post(Action action) { _context.Value.Post(_ => action(), null); }

        public static T Field<T>(object target, string name)
        {
            // Looks the field up on the runtime type of target, public or not; a name that isn't
            // found ends in NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Same lookup for a method; an overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            // Checks every 50 ms and throws TimeoutException once the limit in seconds has passed.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits for an open dialog with that title and clicks its button; a file dialog gets the path first.
        /// </summary>
        public static void Answer(string title, string button, string path = null)
        {
            Form dialog = null;
            // Takes the last visible form in Application.OpenForms whose title matches exactly.
            WaitUntil(() => (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible)) != null, "dialog " + title);
            // Filling and clicking run on the dialog's own thread through BeginInvoke, and this
            // method returns without waiting for them.
            dialog.BeginInvoke((MethodInvoker)(() =>
            {
                var controls = All(dialog).ToList();
                if (path != null)
                    controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            }));
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each child is yielded before its own descendants.
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in All(child))
                    yield return grandChild;
            }
        }
    }
}
