// Headless stand-in for the Eto Mac/Gtk platform (not the real one): the application. Run shows
// the main form, reads commands from standard input and runs the UI loop until Quit.
using System;
using System.ComponentModel;
using System.Linq;
using Eto;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public class ApplicationHandler : WidgetHandlerBase<Application>, Application.IHandler
    {
        /// <summary>On the Mac, lets the main form close instead of only hiding (set by the Mac start).</summary>
        public bool AllowClosingMainForm { get; set; }

        Application.ICallback AppCallback => (Application.ICallback)Callback;

        public ApplicationHandler()
        {
            Host.Reset();
        }

        public bool QuitIsSupported => true;

        public Keys CommonModifier => Host.IsMac ? Keys.Application : Keys.Control;

        public Keys AlternateModifier => Host.IsMac ? Keys.Control : Keys.Alt;

        public string BadgeLabel { get; set; }

        public bool IsActive => true;

        public Theme Theme { get; set; }

        public void Attach(object context)
        {
        }

        public void Run()
        {
            Host.Attach();
            AppCallback.OnInitialized(Widget, EventArgs.Empty);
            var mainForm = Widget.MainForm;
            if (mainForm != null && !mainForm.Visible && !Host.Quitting)
                mainForm.Show();
            Host.StartInput();
            Host.RunLoop(() => false);
            // Windows still open when the program quits get their Closed event.
            foreach (var window in Host.Windows.ToArray().Reverse())
            {
                if (window.IsDisposed)
                    continue;
                try
                {
                    (window.Handler as IHeadlessWindow)?.Close();
                }
                catch (Exception ex)
                {
                    Host.ReportException(ex);
                }
            }
            Host.RunPending();
        }

        public void Quit()
        {
            if (Host.Quitting)
                return;
            var args = new CancelEventArgs();
            AppCallback.OnTerminating(Widget, args);
            if (args.Cancel)
                return;
            Host.Quitting = true;
            Host.Wake();
        }

        /// <summary>Ends the program when standard input ends, whatever Terminating says.</summary>
        public void QuitAtEndOfInput()
        {
            Quit();
            Host.Quitting = true;
            Host.Wake();
        }

        public void Open(string url)
        {
            Host.WriteLine("open: " + url);
        }

        public void Invoke(Action action) => Host.Send(action);

        public void AsyncInvoke(Action action) => Host.Post(action);

        public void OnMainFormChanged()
        {
        }

        public void Restart()
        {
            Host.WriteLine("restart");
            Quit();
        }

        public void RunIteration() => Host.RunPending();
    }
}
