/*
 * Creates a wallet with the pktwallet executable and serves it on a free loopback port. It then
 * opens the UI on a profile that points there and kills the server, so each later step meets a
 * refused connection. A single UiSession is then driven through a refresh, the Send and vote
 * dialogs and the profile manager. Each WaitFor searches only the output after the previous match,
 * so the order of the steps matters. Last, a lock file held with no sharing checks that a default
 * profile cannot be taken over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace SelnoTro.Tests
{
    // The main window and its dialogs once the wallet's backend has gone away: errors are shown
    // or logged, nothing escapes to the UI loop.
    [Collection("ui")]
    public class UiBackendErrorTests
    {
        [Fact]
        public void ABackendThatStopsAnsweringShowsErrorsAndAHeldDefaultProfileIsReported()
        {
            // a wallet of the pktwallet stand-in, in a folder of this test's own
            string data = Path.Combine(TestHome.Path, "ui-pktwallet-" + Guid.NewGuid().ToString("N"));
            // Every run gets the same data folder, so the --create run and the listening server
            // work on one wallet.
            Process Pktwallet(params string[] args)
            {
                var info = new ProcessStartInfo(PktWalletBackend.ExecutablePath) { RedirectStandardInput = true, RedirectStandardOutput = true };
                foreach (var arg in new[] { "--datadir", data }.Concat(args))
                    info.ArgumentList.Add(arg);
                return Process.Start(info);
            }
            using (var create = Pktwallet("--create"))
            {
                // Writes the answers to the create prompts and closes stdin so the run can finish;
                // exit code 0 must come before the server is started on the same folder.
                create.StandardInput.Write("pw\n\n");
                create.StandardInput.Close();
                create.WaitForExit();
                Assert.Equal(0, create.ExitCode);
            }
            // Port 0 lets the OS choose a free port; the listener is stopped at once so pktwallet
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var server = Pktwallet("--listen", "127.0.0.1:" + port, "--user", "u", "--pass", "p");
            try
            {
                // The first stdout line shows that the server is ready before the UI is pointed at
                // it.
                Assert.StartsWith("pktwallet listening", server.StandardOutput.ReadLine());
                string home = Path.Combine(TestHome.Path, "ui-" + Guid.NewGuid().ToString("N")), profiles = Path.Combine(home, ".local", "share", "SelnoTro", "profiles");
                Directory.CreateDirectory(profiles);
                var main = new WalletProfile { Name = "Main", Type = "pktwalletrpc", URL = "http://127.0.0.1:" + port + "/", Username = "u", Password = "p", IsDefault = true };
                File.WriteAllText(Path.Combine(profiles, "Main.json"), JsonSerializer.Serialize(main));
                using var ui = new UiSession(home: home);
                ui.WaitFor("Up to date at 1000", 120, "show");
                // The kill comes only after the first sync, so the window already holds data and
                // every later request fails on a closed port.
                server.Kill();
                server.WaitForExit();

                // the transactions grid is enabled again after each failed refresh
                string seen = "";
                // The output of each command and of the wait that follows is collected, so the
                // assertion below covers both steps.
                foreach (var command in new[] { "set tabControl1 Transactions", "menu Wallet/Refresh" })
                    seen += ui.Do("> " + command, command) + ui.WaitFor("[lvwTransactions] GridView (0 rows)\n", 20, "show");
                Assert.DoesNotContain("unhandled exception", seen);

                // the send and vote dialogs say that their balances could not be loaded
                foreach (var menu in new[] { "Send coins", "Set NS vote" })
                {
                    ui.Send("menu Wallet/" + menu);
                    // Each dialog reports the refused connection instead of throwing; the message
                    // box is answered and the dialog closed before the next one opens.
                    ui.WaitFor("Failed to load the address balances: Connection refused", 20);
                    ui.Do("== Closed: " + menu + " ==", "answer ok", "close");
                }

                // a default profile locked elsewhere cannot be replaced
                File.WriteAllText(Path.Combine(profiles, "Other.json"), JsonSerializer.Serialize(new WalletProfile { Name = "Other", Type = "pktexplorer", IsDefault = true }));
                // Holding Other.json.lock with FileShare.None makes the program's own lock on that
                // default profile fail while this block runs.
                using (new FileStream(Path.Combine(profiles, "Other.json.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ui.Do("item 1: \"Other\" key=Other (selected)", "menu File/Open profile manager");
                    ui.Send("select lvwProfiles 0", "click btnSetDefaultProfile");
                    // Setting row 0 as default must fail on that lock with a message, not an
                    // exception.
                    Assert.DoesNotContain("unhandled exception", ui.WaitFor("The current default profile could not be locked.", 20));
                    ui.Do("== Closed: Profile manager ==", "answer ok", "close");
                }
                // Other.json still marks Other as the default, so the failed switch changed
                // nothing.
                Assert.Contains("\"IsDefault\":true", File.ReadAllText(Path.Combine(profiles, "Other.json")));
            }
            finally
            {
                // The server may already be dead from the kill above; the finally also covers a
                // failure before that point.
                if (!server.HasExited)
                    server.Kill();
            }
        }
    }
}
