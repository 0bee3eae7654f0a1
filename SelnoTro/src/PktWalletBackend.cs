using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SelnoTro
{
    /// <summary>
    /// Wallet backend on the pktwallet program: it starts the program on one wallet and speaks
    /// JSON-RPC with it over the program's standard input and output. The wallets live in the
    /// pktwallet folder of the settings folder, each in a folder of its name ("default" for none).
    /// </summary>
    public class PktWalletBackend : PktWalletBackendBase
    {
        Process process;

        public static string ExecutablePath { get; set; } = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "pktwallet.exe" : "pktwallet");

        static string DataPath => Path.Combine(Settings.FolderPath, "pktwallet");

        public static bool CanUsePktwallet()
        {
            return File.Exists(ExecutablePath);
        }

        public static string GetDatabasePath(string name)
        {
            return Path.Combine(DataPath, string.IsNullOrEmpty(name) ? "default" : name, "wallet.json");
        }

        static ProcessStartInfo GetStartInfo(string name, params string[] args)
        {
            var info = new ProcessStartInfo(ExecutablePath)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add("--datadir");
            info.ArgumentList.Add(DataPath);
            if (!string.IsNullOrEmpty(name))
            {
                info.ArgumentList.Add("--wallet");
                info.ArgumentList.Add(name);
            }
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return info;
        }

        /// <summary>
        /// Starts the program on the named wallet (null: the default one); false when the wallet
        /// does not exist, is in use or the program does not start.
        /// </summary>
        public async Task<bool> Start(string databaseName, string nodeUrl)
        {
            try
            {
                process = Process.Start(string.IsNullOrEmpty(nodeUrl) ? GetStartInfo(databaseName) : GetStartInfo(databaseName, "--connect", nodeUrl));
                RPCClient = new JsonRpcStreamClient(process.StandardOutput.BaseStream, process.StandardInput.BaseStream);
                // The program exits at once when it cannot open the wallet, so a first answer
                // shows that it runs.
                await Call("getinfo");
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("pktwallet did not start: " + e.Message);
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Creates the named wallet from the seed (empty: a new one) and returns its seed words;
        /// null when the wallet exists already or the seed is not valid.
        /// </summary>
        public static async Task<string> Create(string name, string passphrase, string seed)
        {
            try
            {
                using (var creator = Process.Start(GetStartInfo(name, "--create")))
                {
                    // The passphrase and the seed go over standard input, not the command line.
                    await creator.StandardInput.WriteLineAsync(passphrase);
                    await creator.StandardInput.WriteLineAsync(seed);
                    creator.StandardInput.Close();
                    string words = (await creator.StandardOutput.ReadToEndAsync()).Trim();
                    await creator.WaitForExitAsync();
                    return creator.ExitCode == 0 ? words : null;
                }
            }
            catch (Exception e) when (e is IOException || e is System.ComponentModel.Win32Exception)
            {
                Console.Error.WriteLine("pktwallet did not start: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Closes the program's input, which ends it; one that does not end is killed.
        /// </summary>
        public override void Dispose()
        {
            if (process == null)
            {
                return;
            }
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
            }
            process.Dispose();
            process = null;
        }
    }
}
