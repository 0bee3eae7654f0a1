// Headless stand-in for the Eto Mac/Gtk platform (not the real one): the UI loop. Work posted
// through the SynchronizationContext, UITimer ticks and the commands read from standard input all
// run on the UI thread; modal dialogs and message boxes run nested loops.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Eto;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    static class Host
    {
        static readonly object gate = new object();
        static readonly Queue<Action> work = new Queue<Action>();
        static readonly Queue<string> commands = new Queue<string>();
        static readonly List<UITimerHandler> timers = new List<UITimerHandler>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly object outputGate = new object();
        static double waitUntil;
        static bool inputStarted;

#if MAC
        public static readonly bool IsMac = true;
#else
        public static readonly bool IsMac = false;
#endif

        public static Thread UIThread;
        public static bool Quitting;
        /// <summary>Where the output goes; null means the console's standard output.</summary>
        public static TextWriter Output;
        public static bool ReadStandardInput = true;

        /// <summary>Open windows in the order they were shown; the last visible one is active.</summary>
        public static readonly List<Window> Windows = new List<Window>();

        /// <summary>The message box or file dialog waiting for an answer, if any.</summary>
        public static MessageBoxHandler PendingMessageBox;
        public static OpenFileDialogHandler PendingFileDialog;

        public static double Now => clock.Elapsed.TotalSeconds;

        public static bool IsUIThread => Thread.CurrentThread == UIThread;

        /// <summary>Makes the calling thread the UI thread, with the loop's SynchronizationContext.</summary>
        public static void Attach()
        {
            UIThread = Thread.CurrentThread;
            if (!(SynchronizationContext.Current is HostSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext());
        }

        /// <summary>Forgets the state of an earlier application in this process (commands already queued stay).</summary>
        public static void Reset()
        {
            lock (gate)
            {
                work.Clear();
                timers.Clear();
                waitUntil = 0;
            }
            Quitting = false;
            Windows.Clear();
            PendingMessageBox = null;
            PendingFileDialog = null;
            Attach();
        }

        public static void WriteLine(string line)
        {
            lock (outputGate)
            {
                var output = Output ?? Console.Out;
                output.WriteLine(line);
                output.Flush();
            }
        }

        public static void Post(Action action)
        {
            lock (gate)
            {
                work.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public static void Send(Action action)
        {
            if (IsUIThread || UIThread == null)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Queues a command line; null means the input has ended.</summary>
        public static void AddCommand(string line)
        {
            lock (gate)
            {
                commands.Enqueue(line);
                Monitor.PulseAll(gate);
            }
        }

        public static void StartInput()
        {
            if (inputStarted || !ReadStandardInput)
                return;
            inputStarted = true;
            var thread = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    AddCommand(line);
                AddCommand(null);
            })
            {
                IsBackground = true,
                Name = "headless stdin"
            };
            thread.Start();
        }

        public static void WaitSeconds(double seconds)
        {
            waitUntil = Now + seconds;
        }

        public static void Wake()
        {
            lock (gate)
                Monitor.PulseAll(gate);
        }

        public static void StartTimer(UITimerHandler timer)
        {
            lock (gate)
            {
                timer.Due = Now + timer.Interval;
                if (!timers.Contains(timer))
                    timers.Add(timer);
                Monitor.PulseAll(gate);
            }
        }

        public static void StopTimer(UITimerHandler timer)
        {
            lock (gate)
                timers.Remove(timer);
        }

        /// <summary>Runs the loop until done() is true or the application quits.</summary>
        public static void RunLoop(Func<bool> done)
        {
            while (!Quitting && !done())
            {
                Action action = null;
                lock (gate)
                {
                    if (work.Count > 0)
                        action = work.Dequeue();
                    else
                    {
                        double now = Now;
                        double next = now + 1;
                        foreach (var timer in timers)
                        {
                            if (timer.Due <= now)
                            {
                                var due = timer;
                                due.Due = now + due.Interval;
                                action = due.Tick;
                                break;
                            }
                            next = Math.Min(next, timer.Due);
                        }
                        if (action == null && commands.Count > 0)
                        {
                            if (now >= waitUntil)
                            {
                                var command = commands.Dequeue();
                                action = () => Commands.Execute(command);
                            }
                            else
                                next = Math.Min(next, waitUntil);
                        }
                        if (action == null)
                        {
                            Monitor.Wait(gate, Math.Max(1, (int)Math.Ceiling((next - now) * 1000)));
                            continue;
                        }
                    }
                }
                Run(action);
            }
        }

        /// <summary>Runs the work that is ready now, without waiting (Application.RunIteration).</summary>
        public static void RunPending()
        {
            while (true)
            {
                Action action;
                lock (gate)
                {
                    if (work.Count == 0)
                        return;
                    action = work.Dequeue();
                }
                Run(action);
            }
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        public static void ReportException(Exception ex)
        {
            WriteLine("error: unhandled exception: " + ex.GetType().FullName + ": " + ex.Message);
            Console.Error.WriteLine(ex);
            var app = Application.Instance;
            if (app != null)
            {
                try
                {
                    var callback = (Application.ICallback)((ICallbackSource)app).Callback;
                    callback.OnUnhandledException(app, new Eto.UnhandledExceptionEventArgs(ex, false));
                }
                catch (Exception inner)
                {
                    Console.Error.WriteLine(inner);
                }
            }
        }

        /// <summary>The window that commands act on: the last visible one opened.</summary>
        public static Window ActiveWindow
        {
            get
            {
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    if (!Windows[i].IsDisposed && Windows[i].Visible)
                        return Windows[i];
                }
                return null;
            }
        }
    }

    class HostSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Host.Send(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}
