using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElraTro.Tests.Support
{
    /// <summary>
    /// One message loop for every window test (WinForms under Mono, on the DISPLAY ./test.sh gives):
    /// <see cref="Run"/> runs a test body on it and waits for it, so that awaits inside the body come
    /// back to the window thread. Helpers find controls by their text and type, and answer the modal
    /// dialogs (message boxes, the open-file dialog) that the pages show.
    /// </summary>
    public static class UiThread
    {
        private static readonly Control Loop = Start();

        private static Control Start()
        {
            Control loop = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                loop = new Control();
                loop.CreateControl();
                _ = loop.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "window tests" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return loop;
        }

        /// <summary>Runs the body on the window thread and rethrows what it throws.</summary>
        public static void Run(Func<Task> body, int timeoutSeconds = 60)
        {
            var done = new TaskCompletionSource<bool>();
            Loop.BeginInvoke(new Action(async () =>
            {
                try
                {
                    await body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }));
            if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)) && !done.Task.IsCompleted)
                throw new TimeoutException("The window test did not finish in " + timeoutSeconds + " s.");
            if (done.Task.Exception != null)
                ExceptionDispatchInfo.Capture(done.Task.Exception.InnerException).Throw();
        }

        /// <summary>Waits (letting the window work) until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Waited in vain for " + what + ".");
                await Task.Delay(20);
            }
        }

        /// <summary>Every control under root, depth first.</summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var grandChild in All(child)) yield return grandChild;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().FirstOrDefault(c => c.Text == text)
            ?? throw new InvalidOperationException("No " + typeof(T).Name + " '" + text + "' under " + root.GetType().Name + ".");

        /// <summary>True when a visible label under root shows exactly this text.</summary>
        public static bool Shows(Control root, string text) =>
            All(root).Any(c => c is Label && c.Visible && c.Text == text);

        /// <summary>The texts of the visible labels under root.</summary>
        public static List<string> Texts(Control root) =>
            All(root).Where(c => c is Label && c.Visible).Select(c => c.Text).ToList();

        /// <summary>A left mouse click in the middle of the control, as the window gets it.</summary>
        public static void Click(Control control)
        {
            var at = (IntPtr)((control.Height / 2 << 16) | control.Width / 2);
            var down = Message.Create(control.Handle, 0x201 /* WM_LBUTTONDOWN */, (IntPtr)1, at);
            var up = Message.Create(control.Handle, 0x202 /* WM_LBUTTONUP */, IntPtr.Zero, at);
            control.WindowTarget.OnMessage(ref down);
            control.WindowTarget.OnMessage(ref up);
        }

        /// <summary>
        /// Starts watching for the next modal window with this caption (a message box); when it
        /// opens, hands its texts to the caller and clicks the button with the given text.
        /// </summary>
        public static Task<string> Answer(string caption, string button) => WhenOpen(caption, box =>
        {
            var text = MessageText(box);
            Find<Button>(box, button).PerformClick();
            return text;
        });

        /// <summary>
        /// Starts watching for the next open-file dialog with this title; when it opens, types the
        /// file into its name box and clicks Open. (Mono's dialog keeps both in fields of its own.)
        /// </summary>
        public static Task ChooseFile(string title, string file) => WhenOpen(title, dialog =>
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var fileDialog = typeof(CommonDialog).Assembly.GetType("System.Windows.Forms.CommonDialog+DialogForm")
                .GetField("owner", flags).GetValue(dialog);
            var name = (ComboBox)typeof(FileDialog).GetField("fileNameComboBox", flags).GetValue(fileDialog);
            var open = (Button)typeof(FileDialog).GetField("openSaveButton", flags).GetValue(fileDialog);
            name.Text = file;
            open.PerformClick();
            return true;
        });

        /// <summary>Watches (on the window thread, as the modal loop runs) for the next visible window with this caption and acts on it once.</summary>
        private static Task<T> WhenOpen<T>(string caption, Func<Form, T> act)
        {
            var done = new TaskCompletionSource<T>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible);
                if (form == null) return;
                timer.Stop();
                timer.Dispose();
                try { done.SetResult(act(form)); }
                catch (Exception ex) { done.SetException(ex); }
            };
            timer.Start();
            return done.Task;
        }

        /// <summary>A message box draws its text itself; Mono keeps it in a field of the form.</summary>
        private static string MessageText(Form box)
        {
            var field = box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            return field?.GetValue(box) as string ?? string.Join("\n", Texts(box));
        }
    }
}
