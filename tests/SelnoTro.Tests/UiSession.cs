using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ChainStandIn;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// Runs a start of the program (RalteTixXamMac or RalteTixGtk) on the headless platform in a
    /// fresh home, types the platform's commands into it and reads what it prints.
    /// </summary>
    sealed class UiSession : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int read;

        public string Home { get; }

        public int Id => process.Id;

        public UiSession(string start = "RalteTixXamMac", ChainServer chain = null, string home = null, string workingDirectory = null)
        {
            Home = home ?? Path.Combine(TestHome.Path, "ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RalteTix.sln")))
                root = Path.GetDirectoryName(root);
            string bin = Path.GetRelativePath(Path.Combine(root, "tests", "SelnoTro.Tests"), AppContext.BaseDirectory);
            var info = new ProcessStartInfo(Path.Combine(root, start, bin, start))
            {
                WorkingDirectory = workingDirectory ?? Path.Combine(root, start, bin),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["HOME"] = Home;
            info.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            if (chain != null)
            {
                string proxy = "http://127.0.0.1:" + chain.HttpPort;
                info.Environment["HTTP_PROXY"] = info.Environment["HTTPS_PROXY"] = proxy;
                info.Environment["SSL_CERT_FILE"] = chain.CaFile;
            }
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Send(params string[] commands)
        {
            foreach (var command in commands)
                process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the output after the last match holds the text, and returns that output;
        /// a repeat command (e.g. "show") is sent each second meanwhile.
        /// </summary>
        public string WaitFor(string text, int seconds = 60, string repeat = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            var resend = DateTime.UtcNow;
            bool exited = false;
            while (true)
            {
                // Once the program has ended, its last lines are read before the output is searched.
                if (!exited && process.HasExited)
                {
                    process.WaitForExit();
                    exited = true;
                }
                if (repeat != null && DateTime.UtcNow >= resend && !process.HasExited)
                {
                    Send(repeat);
                    resend = DateTime.UtcNow.AddSeconds(1);
                }
                lock (output)
                {
                    string all = output.ToString();
                    int at = all.IndexOf(text, read, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string seen = all.Substring(read, at + text.Length - read);
                        read = at + text.Length;
                        return seen;
                    }
                    if (DateTime.UtcNow > until || exited)
                        Assert.Fail("'" + text + "' not seen in:\n" + all.Substring(read));
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Sends the commands and then waits for the text.
        /// </summary>
        public string Do(string text, params string[] commands)
        {
            Send(commands);
            return WaitFor(text);
        }

        /// <summary>
        /// True when the program ends by itself within the time.
        /// </summary>
        public bool Exits(int seconds = 30) => process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                    process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
