using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace JalvaRo.Tests
{
    /// <summary>
    /// A host app's UI thread: a main form run by its own message loop, for the tests to act on.
    /// </summary>
    public class UiThread : IDisposable
    {
        public Form MainForm { get; private set; }

        public UiThread()
        {
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // As a host app may, the builder's extensions are first used before any form exists.
                new Config.Builder().SetRenderContainer(null);
                MainForm = new Form
                {
                    Text = "Host",
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(50, 50),
                    Size = new Size(800, 600),
                };
                MainForm.Shown += (sender, e) => shown.Set();
                Application.Run(MainForm);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.Wait();
        }

        public T Run<T>(Func<T> function)
        {
            return (T)MainForm.Invoke(function);
        }

        public void Run(Action action)
        {
            MainForm.Invoke(action);
        }

        public void Dispose()
        {
            Run(MainForm.Close);
        }
    }
}
