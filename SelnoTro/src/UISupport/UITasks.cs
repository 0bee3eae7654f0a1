/*
 * Runs the wallet workflows that the UI starts: opening a wallet, folding coins, reporting sync
 * progress, creating or restoring a wallet, saving a first default profile and importing private
 * keys. Every workflow talks to the user only through IUIContext, using progress indicators,
 * confirmations, error messages and wallet unlocking. It reaches wallets through WalletProfile,
 * IWalletBackend or PktWalletBackend. Indicators and wallet unlocks are disposed in finally
 * blocks, so they are released on early returns and on exceptions. Only GetSyncStatus keeps state
 * between calls, so its percentages stay meaningful only if it is called again and again on the
 * same instance.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text.Json;
using SelnoTro.WalletBackend;

namespace SelnoTro.UISupport
{
    public class UITasks
    {
        /// <summary>
        /// Returns the profile name and the opened backend, or null when the user cancels or
        /// nothing can be loaded. The name slot is null whenever the wallet came from the lone
        /// profile or from a default pktwallet that was started directly. Attempts run in a fixed
        /// order: the single profile, then the startup default, then pktwallet or wallet creation
        /// when there are no profiles, and finally interactive selection.
        /// </summary>
        public static async Task<Tuple<string, IWalletBackend>?> TryOpenWallet(IUIContext context)
        {
            WalletProfile[] profiles = Settings.Default.GetProfiles();

            // If there is exactly one profile, use that immediately
            if (profiles.Length == 1)
            {
                // If the only profile fails to open, control falls through. During startup the
                // next block tries it again, and otherwise the selection loop asks the user.
                IWalletBackend? walletOnly = await profiles[0].Open();
                if (walletOnly != null)
                {
                    return new Tuple<string, IWalletBackend>(null!, walletOnly);
                }
            }

            // If we are in system startup mode, try to load the profile flagged as the default. Avoid prompting.
            if (profiles.Length > 0 && context.IsSystemStartup)
            {
                // The first profile flagged IsDefault that opens wins. A default that fails to
                // open is skipped and later defaults are still tried.
                foreach (WalletProfile profile in profiles)
                {
                    if (profile.IsDefault)
                    {
                        IWalletBackend? walletDef = await profile.Open();
                        if (walletDef != null)
                        {
                            return new Tuple<string, IWalletBackend>(profile.Name, walletDef);
                        }
                    }
                }

                // If there are no default wallets, pick the first one.
                IWalletBackend? walletFirst = await profiles[0].Open();
                // If even the first profile fails, startup mode still falls through to the
                // interactive selection loop below.
                if (walletFirst != null)
                {
                    return new Tuple<string, IWalletBackend>(profiles[0].Name, walletFirst);
                }
            }

            // Without any profiles, try the default pktwallet first, then offer to create a wallet
            if (profiles.Length == 0)
            {
                if (PktWalletBackend.CanUsePktwallet())
                {
                    PktWalletBackend pktBackend = new PktWalletBackend();
                    IProgressIndicator? loadIndicator = await context.ShowProgressIndicator("Loading wallet...");
                    try
                    {
                        // On success the running backend itself is returned, with no profile name.
                        if (await pktBackend.Start(null, null))
                        {
                            return new Tuple<string, IWalletBackend>(null!, pktBackend);
                        }
                    }
                    finally
                    {
                        if (loadIndicator != null)
                        {
                            await loadIndicator.DisposeAsync();
                        }
                    }

                    // Recursion re-enters this same branch because there are still no profiles.
                    // Each round needs a running pktwallet process and the user's confirmation, so
                    // the rounds stop once the user declines or no such process remains.
                    if (await CheckKillPktwallet(context))
                    {
                        return await TryOpenWallet(context);
                    }
                }

                // Item1 false means creation was abandoned. A null Item2 with Item1 true matches
                // the case in CreateStandardWallet where the wallet was written to the default
                // pktwallet location without saving a profile.
                var created = await context.CreateNewWallet();
                if (!created.Item1)
                {
                    return null;
                }

                if (created.Item2 != null)
                {
                    IWalletBackend? walletNew = await created.Item2.Open();
                    if (walletNew != null)
                    {
                        return new Tuple<string, IWalletBackend>(created.Item2.Name, walletNew);
                    }
                }
                else
                {
                    PktWalletBackend newBackend = new PktWalletBackend();
                    IProgressIndicator? newIndicator = await context.ShowProgressIndicator("Loading wallet...");
                    try
                    {
                        if (await newBackend.Start(null, null))
                        {
                            // A first address is requested from the freshly started default wallet
                            // before it is returned.
                            await newBackend.Call("getnewaddress", Array.Empty<object>());
                            return new Tuple<string, IWalletBackend>(null!, newBackend);
                        }
                    }
                    finally
                    {
                        if (newIndicator != null)
                        {
                            await newIndicator.DisposeAsync();
                        }
                    }
                }

                // Reached when the created profile cannot be opened or the default backend does
                // not start.
                await context.ShowErrorMessage("The wallet could not be loaded. Please make sure there are no other open wallets and that pktwallet.exe is not running and try again.");
                return null;
            }

            // Otherwise let the user pick
            for (;;)
            {
                // Loops until a wallet opens or the user makes no selection, and shows an error
                // after each failed attempt.
                WalletProfile? chosenProfile = await context.SelectProfileToLoad();

                if (chosenProfile == null)
                {
                    return null;
                }

                IWalletBackend? chosenWallet = await chosenProfile.Open();

                // If a conflicting pktwallet process was closed, try again
                bool retryOpen = chosenWallet == null && chosenProfile.Type == "pktwallet";
                if (retryOpen)
                {
                    retryOpen = await CheckKillPktwallet(context);
                }

                // The second Open runs only for pktwallet profiles, and only after conflicting
                // processes were killed with the user's consent.
                if (retryOpen)
                {
                    chosenWallet = await chosenProfile.Open();
                }

                if (chosenWallet != null)
                {
                    return new Tuple<string, IWalletBackend>(chosenProfile.Name, chosenWallet);
                }
                
                await context.ShowErrorMessage("The wallet could not be loaded.");
            }
        }

        /// <summary>
        /// Returns true only if at least one process named pktwallet existed and the user agreed to
        /// close it. It still returns true when some kills fail, so the caller just retries the
        /// open.
        /// </summary>
        private static async Task<bool> CheckKillPktwallet(IUIContext context)
        {
            // Before doing anything else, close known conflicting wallets
            Process[] pktwallets = Process.GetProcessesByName("pktwallet");
            if (pktwallets.Length == 0 || (!await context.ShowConfirmMessage("The wallet could not be loaded. Another pktwallet.exe process was found which might conflict. Do you want to close this process and try again?")))
            {
                return false;
            }

            foreach (var proc in pktwallets)
            {
                // A process can exit or refuse to be killed between the check and Kill; such
                // failures are ignored and the caller still retries once the killed ones have exited.
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                        // Waiting for the exit lets the killed process finish exiting before the
                        // caller tries to open the wallet again.
                        proc.WaitForExit();
                    }
                }
                catch
                {
                }
            }
            return true;
        }


        /// <summary>
        /// Folds each selected address by calling SendFrom with that address as both the source and
        /// the only element of the array, once per chunk of its outputs. For example, 3000 outputs
        /// give offsets 0, 1460 and 2920, so three calls are made, counting 1460, 1460 and 80
        /// outputs toward progress.
        /// </summary>
        public static async Task FoldCoins(IUIContext context, IWalletBackend wallet, ICollection<string> addresses)
        {
            // First unlock the wallet
            IWalletUnlock? walletLock = await context.UnlockWallet(wallet);
            if (walletLock == null)
            {
                return;
            }

            try
            {
                // Next, change the progress indicator to cancelable
                IProgressIndicator? indicator = await context.ShowProgressIndicator("Preparing folding...");

                try
                {
                    // Cancelable is switched on before the balance query, so the user can abort
                    // while the address list is still being built.
                    indicator.Cancelable = true;

                    // Create list of adresses to fold
                    Dictionary<string, int> tasks = new Dictionary<string, int>();
                    int totalCount = 0;
                    foreach (AddressBalance balance in await wallet.GetAddressBalances(100, false))
                    {
                        string address = balance.Address;
                        // Only addresses the caller passed in are folded, and only if at least
                        // 0.001 is spendable. An address with zero outputs adds no task work and
                        // no sends.
                        if (addresses.Contains(address) && balance.Spendable >= 0.001m)
                        {
                            int outputCount = balance.OutputCount;
                            tasks[address] = outputCount;
                            totalCount += outputCount;
                        }
                    }
                    // This check lets a cancellation made during the balance query stop everything
                    // before any send happens.
                    if (indicator.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    indicator.Text = "Folding coins...";

                    // Progress counts each send as covering up to this many outputs of the
                    // address.
                    const int outputsPerSend = 1460;

                    int foldCount = 0;
                    foreach (var task in tasks)
                    {
                        try
                        {
                            for (int offset = 0; offset < task.Value; offset += outputsPerSend)
                            {
                                if (indicator.CancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                // Renewing keeps the unlock alive through a long fold. A failed
                                // renewal only ends the current address, and the next address
                                // tries to renew again.
                                if (!await walletLock.Renew() || indicator.CancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                await wallet.SendFrom(task.Key, 0, new string[] { task.Key });
                                foldCount += Math.Min(outputsPerSend, task.Value - offset);

                                // totalCount is at least as large as foldCount here, so the figure
                                // stays within 0 to 100. Sends only happen when some address has
                                // outputs, so totalCount is never zero at this point.
                                indicator.Text = $"Folding coins ({foldCount * 100 / totalCount}%)...";
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception stops folding for all remaining addresses, not just the
                            // one that failed.
                            await context.ShowErrorMessage("Failed to fold coins in address " + task.Key + ": " + e.Message + ".");
                            break;
                        }
                    }
                }
                finally
                {
                    if (indicator != null)
                    {
                        await indicator.DisposeAsync();
                    }
                }
            }
            finally
            {
                // The unlock is released on every exit, including cancellation and the early
                // return above.
                await walletLock.DisposeAsync();
            }
        }


        /// <summary>
        /// Holds the lowest wallet height seen since the wallet was last up to date, and
        /// uint.MaxValue means no sync run has been seen yet. It serves as the baseline for the
        /// sync percentage.
        /// </summary>
        private uint lastSyncStartHeight = uint.MaxValue;
  
        /// <summary>
        /// Returns a display version number and a status message. Backend failure and backend not
        /// ready are reported before any height is compared.
        /// </summary>
        public async Task<Tuple<long, string>?> GetSyncStatus(IWalletBackend walletd)
        {
            var si = await walletd.GetNetworkInfo();

            if (si.BackendHasFailed)
            {
                return new Tuple<long, string>(0, "Backend disconnected, restart wallet.");
            }

            if (!si.BackendIsReady)
            {
                return new Tuple<long, string>(0, "Waiting for network...");
            }

            // A SyncCurrentBlock of zero is treated as unknown, and CurrentHeight is used instead.
            var syncCurrent = si.SyncCurrentBlock == 0 ? si.CurrentHeight : si.SyncCurrentBlock;

            string message;
            if (si.BackendIsSyncing)
            {
                message = $"Synchronizing blockchain at {si.BackendHeight}";
            }
            else if (syncCurrent != si.BackendHeight)
            {
                // The baseline only ever moves down while syncing, so the start of the current run
                // is kept and syncCurrent minus the baseline can never be negative.
                if (lastSyncStartHeight > syncCurrent)
                {
                    lastSyncStartHeight = syncCurrent;
                }

                // No percentage is shown when the baseline equals the backend height, which would
                // divide by zero, or when the wallet is only one block behind.
                if (si.BackendHeight == lastSyncStartHeight || syncCurrent + 1 == si.BackendHeight)
                {
                    message = $"Synchronizing {syncCurrent}/{si.BackendHeight}";
                }
                else
                {
                    // For example, a baseline of 1000, a current height of 1500 and a backend
                    // height of 2000 give 500 * 100 / 1000 = 50%.
                    message = $"Synchronizing {syncCurrent}/{si.BackendHeight} ({(syncCurrent - lastSyncStartHeight) * 100 / (si.BackendHeight - lastSyncStartHeight)}%)";
                }
            }
            else if (si.MaintenanceLastVisitedBlock != 0 && si.MaintenanceLastVisitedBlock != si.BackendHeight)
            {
                // Progress is measured from the birthday block. With birthday 100, last visited
                // block 600 and backend height 1100, the result is 500 * 100 / 1000 = 50%, and 0%
                // is shown when the backend sits at the birthday block.
                message = $"Resynchronizing {si.MaintenanceLastVisitedBlock}/{si.BackendHeight} ({(si.BackendHeight == si.BirthdayBlock ? 0 : (si.MaintenanceLastVisitedBlock - si.BirthdayBlock) * 100 / (si.BackendHeight - si.BirthdayBlock))}%)";
            }
            else
            {
                message = $"Up to date at {syncCurrent}";
                // Resetting the baseline here makes the next sync run measure its progress from
                // this height.
                lastSyncStartHeight = syncCurrent;
            }

            // Without a balance version, the current height serves as display version
            return new Tuple<long, string>(si.BalanceVersion == 0 ? syncCurrent : si.BalanceVersion, message);
        }

        /// <summary>
        /// Returns whether creation succeeded, the saved profile if one was saved, and the seed. A
        /// 15-word seed or no seed goes to pktwallet when it is available and a passphrase is
        /// given. A hex seed goes there even without a passphrase, and every other case uses the
        /// native wallet.
        /// </summary>
        public static async Task<Tuple<bool, WalletProfile?, string?>> CreateStandardWallet(IUIContext context, bool doRestore, string seed, string passphrase, string passphraseCheck, string name)
        {
            if (!doRestore)
            {
                // A seed typed without choosing to restore is discarded, so a new wallet is always
                // generated.
                seed = string.Empty;
            }

            bool newSeed = true, pktwalletSeed = false;
            if (seed.Length > 0)
            {
                // The seed is split on single spaces, so runs of spaces add empty entries and
                // change the word count.
                int wordCount = seed.Split(new char[] { ' ' }).Length;

                // A 15-word seed goes to pktwallet when it is available. A 12-word seed leaves
                // pktwalletSeed false and always uses the native wallet.
                if (wordCount == 15 || wordCount == 12)
                {
                    if (wordCount == 15)
                    {
                        pktwalletSeed = true;
                    }
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(seed, "^([A-Fa-f0-9]{2})+$"))
                {
                    newSeed = false;
                    pktwalletSeed = true;
                }
                else
                {
                    // Passphrase matching is checked only when no seed is given, so restores skip
                    // that check.
                    await context.ShowErrorMessage("The wallet seed must consist of 12 or 15 words or a hexadecimal string. Please try again.");
                    return new Tuple<bool, WalletProfile?, string?>(false, null, null);
                }
            }
            else if (passphrase != passphraseCheck)
            {
                await context.ShowErrorMessage("The entered passphrases do not match. Please make sure to enter the same passphrase twice and remember it!");
                return new Tuple<bool, WalletProfile?, string?>(false, null, null);
            }

            Exception? error = null;
            Tuple<bool, WalletProfile?, string?> ret;

            IProgressIndicator? indicator = await context.ShowProgressIndicator("Creating wallet...");

            try
            {

                // pktwallet is used only with a passphrase or an imported hex seed, and only for
                // pktwallet-style seeds; all else uses the native wallet.
                if (PktWalletBackend.CanUsePktwallet() && (passphrase.Length > 0 || !newSeed) && pktwalletSeed)
                {
                    string? pktWalletPath = null;
                    bool useDefaultPath = false;
                    // The default pktwallet database location is used only on Windows, only for
                    // the very first profile, and only when no database file exists there yet.
                    // Otherwise the database gets a random GUID name.
                    if (Settings.Default.GetProfiles().Length == 0 && Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        string? defaultPath = PktWalletBackend.GetDatabasePath(null);
                        useDefaultPath = defaultPath == null || !System.IO.File.Exists(defaultPath);
                    }

                    if (!useDefaultPath)
                    {
                        pktWalletPath = Guid.NewGuid().ToString("N");
                    }

                    // A null result means creation failed. The early return still runs the finally
                    // block that disposes the indicator.
                    seed = await PktWalletBackend.Create(pktWalletPath, passphrase, seed);
                    if (seed == null)
                    {
                        await context.ShowErrorMessage("The wallet could not be created. Please check the provided seed and verify that the wallet file does not yet exist.");
                        return new Tuple<bool, WalletProfile?, string?>(false, null, null);
                    }

                    // When the default location is used and no name is given, no profile is saved.
                    // TryOpenWallet then starts the default pktwallet directly.
                    if (pktWalletPath != null || !string.IsNullOrWhiteSpace(name))
                    {
                        WalletProfile profilePkt = new WalletProfile();
                        profilePkt.Name = string.IsNullOrWhiteSpace(name) ? "New wallet" : name;
                        profilePkt.Type = "pktwallet";
                        profilePkt.SeedWords = seed;
                        profilePkt.DatabaseName = pktWalletPath;

                        profilePkt.Save(pktWalletPath);

                        ret = new Tuple<bool, WalletProfile?, string?>(true, profilePkt, seed);
                    }
                    else
                    {
                        ret = new Tuple<bool, WalletProfile?, string?>(true, null, seed);
                    }
                }
                else
                {
                    WalletProfile profileNative = new WalletProfile();
                    profileNative.Name = string.IsNullOrWhiteSpace(name) ? "New wallet" : name;
                    profileNative.Type = "pktnativeauto";
                    profileNative.SeedWords = seed;
                    // Every native wallet gets a fresh GUID database name, so it never shares a
                    // database with an existing profile.
                    profileNative.DatabaseName = Guid.NewGuid().ToString("N");

                    try
                    {
                        await SelnoTro.WalletBackend.NativeWalletBase.InitializeKeys(profileNative, passphrase);
                    }
                    catch (Exception e)
                    {
                        // The error is shown after the try block, not inside the catch.
                        error = e;
                    }

                    if (error != null)
                    {
                        await context.ShowErrorMessage("The wallet could not be created. Please check the provided seed and verify that the wallet file does not yet exist. " + error.Message);
                        ret = new Tuple<bool, WalletProfile?, string?>(false, null, null);
                    }
                    else
                    {
                        profileNative.Save(profileNative.DatabaseName);

                        // The seed is read back from the profile after InitializeKeys, so the
                        // value the profile holds at that point is what gets reported.
                        ret = new Tuple<bool, WalletProfile?, string?>(true, profileNative, profileNative.SeedWords);
                    }
                }
            } 
            finally
            {
                if (indicator != null)
                {
                    await indicator.DisposeAsync();
                }
            }

            return ret;
        }


        /// <summary>
        /// Saves a profile only when none exist. If reading the seed fails, the profile is still
        /// saved with SeedWords left unset.
        /// </summary>
        public static async Task CreateDefaultProfile(IWalletBackend currentBackend)
        {
            // Create a first default profile if no profiles exist
            if (Settings.Default.GetProfiles().Length == 0)
            {
                WalletProfile profile = new WalletProfile();
                profile.Name = "Default wallet";
                profile.Type = "pktwallet";
                try
                {
                    profile.SeedWords = await currentBackend.GetWalletSeed();
                }
                catch { }
                profile.Save(null);
            }
        }

        /// <summary>
        /// Returns true only when the backend accepts the key. A key that still contains a space
        /// after trimming is rejected as a seed phrase before the wallet is unlocked.
        /// </summary>
        public static async Task<bool> ImportPrivateKey(IUIContext context, IWalletBackend wallet, string key)
        {
            key = key.Trim();
            if (key.Contains(" "))
            {
                await context.ShowErrorMessage("It looks like you are trying to import a wallet seed phrase. Please use the Wallet > Advanced > Import addresses from seed menu option instead.");

                return false;
            }

            Exception? error = null;

            {
                IWalletUnlock? walletLock = await context.UnlockWallet(wallet);
                if (walletLock == null)
                {
                    return false;
                }

                try
                {
                    bool uncompressed = false;

                    // A "p2wpkh:" prefix is stripped and the key imported as compressed.
                    // "p2pkh:abc" becomes "abc" imported as uncompressed, and a key with no prefix
                    // is passed on unchanged as compressed.
                    if (key.StartsWith("p2wpkh:"))
                    {
                        key = key.Substring(7);
                    }
                    else if (key.StartsWith("p2pkh:"))
                    {
                        key = key.Substring(6);
                        uncompressed = true;
                    }

                    await wallet.ImportPrivateKey(key, uncompressed);
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    if (walletLock != null)
                    {
                        await walletLock.DisposeAsync();
                    }
                }
            }

            // The import error is reported only after the unlock has been released.
            if (error != null)
            {
                await context.ShowErrorMessage("Your private key was not accepted: " + error.Message + ". Please try again.");
                return false;
            }

            return true;
        }
    }
}
