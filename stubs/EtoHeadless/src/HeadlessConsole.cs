// Headless stand-in for the Eto Mac/Gtk platform (not the real one): a small API for using the
// platform in-process instead of through standard input and output.
using System.IO;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public static class HeadlessConsole
    {
        /// <summary>Where windows, message boxes and replies are printed (standard output by default).</summary>
        public static TextWriter Output
        {
            get => Host.Output ?? System.Console.Out;
            set => Host.Output = value;
        }

        /// <summary>Whether Application.Run reads commands from standard input; set before Run.</summary>
        public static bool ReadStandardInput
        {
            get => Host.ReadStandardInput;
            set => Host.ReadStandardInput = value;
        }

        /// <summary>Queues a command line, as if read from standard input; callable from any thread.</summary>
        public static void Send(string command) => Host.AddCommand(command ?? string.Empty);

        /// <summary>Ends the input, which quits the program once the queued commands have run.</summary>
        public static void EndInput() => Host.AddCommand(null);
    }
}
