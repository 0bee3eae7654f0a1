/*
 * Drives the program through first start, wallet creation or restore, the main window's menus and
 * the profile manager. Each test builds its own ChainServer through Chain and starts a UiSession
 * that reads the printed window dumps. FirstStart retries a slow first window once; Row and Hidden
 * parse the dumps that 'show' prints, and Rest reads the remainder of a line. Coins, addresses and
 * transaction ids are made on the chain and then checked in the grids and on the clipboard, and
 * profile files in the home are checked directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ChainStandIn;
using NBitcoin;
using NBitcoin.Altcoins;
using SelnoTro.WalletBackend;
using Xunit;

namespace SelnoTro.Tests
{
    /// <summary>
    /// The start-up windows, the profile manager and the main window's menus, driven through a
    /// start of the program on the headless platform over the chain stand-in.
    /// </summary>
    [Collection("ui")]
    public class UiStartTests
    {
        /// <summary>
        /// Used to format and parse keys and addresses the way the program shows them.
        /// </summary>
        static readonly Network Net = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// A twelve-word phrase whose keys are derived before start, so its first address can be
        /// funded before the restore.
        /// </summary>
        const string Twelve = "abandon ability able about above absent absorb abstract absurd abuse access accident";

        /// <summary>
        /// Each chain gets its own CA file. A payTo address gets a payment of 7 before the chain
        /// starts, and update is the version the update check is offered.
        /// </summary>
        static ChainServer Chain(string payTo = null, string update = null)
        {
            var chain = new ChainServer { P2PPort = 0, ElectrumPort = 0, HttpPort = 0, MineInterval = 0, UpdateVersion = update, CaFile = Path.Combine(TestHome.Path, Guid.NewGuid().ToString("N") + ".pem") };
            if (payTo != null)
                chain.Payments.Add(Tuple.Create(payTo, 7m));
            chain.Start();
            return chain;
        }

        // A pktwallet that runs elsewhere on the machine makes the program offer to close it.
        const string NoKill = "answer no";

        // The rest of the line after the last match.
        static string Rest(UiSession ui) => ui.WaitFor("\n").Trim();

        /// <summary>
        /// Gives the row index from the last 'row N: ' line followed by cells, which are a regex.
        /// Later dumps win: 'row 3: pkt1x |' found after 'row 0: pkt1x |' gives 3.
        /// </summary>
        static int Row(string window, string cells) => int.Parse(Regex.Matches(window, @"row (\d+): " + cells).Last().Groups[1].Value);

        /// <summary>
        /// Looks only at the last dump line holding [id], so an earlier dump from before a change
        /// is ignored.
        /// </summary>
        static bool Hidden(string window, string id) => Regex.Matches(window, @"\[" + id + @"\][^\n]*").Last().Value.EndsWith("(hidden)");

        // A first start: the default pktwallet tried (its sign seen), then the Create wallet window.
        // A start whose window does not come within a minute is tried once more.
        static UiSession FirstStart(string start, ChainServer chain, string tried)
        {
            // Two attempts: the catch applies only when attempt is 0, so a second failure reaches
            // the test.
            for (int attempt = 0; ; attempt++)
            {
                // No home is given, so each attempt starts in a fresh home.
                var ui = new UiSession(start, chain);
                try
                {
                    ui.WaitFor(tried);
                    // 'answer no' is sent each second while waiting, declining any offer to close
                    // a pktwallet that runs elsewhere.
                    ui.WaitFor("== Window: Create wallet ==", 60, NoKill);
                    return ui;
                }
                catch (Xunit.Sdk.XunitException) when (attempt == 0)
                {
                    // The failed session is closed or killed before the retry.
                    ui.Dispose();
                }
            }
        }

        [Fact]
        public void FirstStartCreatesAWalletWhoseMenusWork()
        {
            using var chain = Chain();
            // The stderr line shows that the default pktwallet was tried and found no wallet.
            using var ui = FirstStart("RalteTixXamMac", chain, "stderr: pktwallet: no wallet at");
            // Mismatched passphrases are tried first; the message is answered, the repeat is fixed
            // and OK is clicked again.
            ui.Do("passphrases do not match", "set txtWalletPassphrase pass1", "set txtRepeatPassphrase pass2", "click OK");
            ui.Send("answer ok", "set txtRepeatPassphrase pass1", "click OK");
            ui.WaitFor("Your wallet seed is: ", 120);
            // The seed runs up to '. Please', whose 8 characters are cut off next.
            string seed = ui.WaitFor(". Please");
            seed = seed.Substring(0, seed.Length - 8);
            Assert.Equal(15, seed.Split(' ').Length);
            ui.Send("answer ok");
            ui.WaitFor("- New wallet ==", 120, "show");
            string main = ui.WaitFor("Up to date at " + chain.Height, 120, "show");
            Assert.Contains("[tslBalance] Label \"Balance: 0 PKT\"", main);
            Assert.Contains("[tslUnconfirmed] Label \"Pending: 0 PKT\"", main);

            // Each generated address is copied, and the clipboard command prints it.
            ui.Send("menu Addresses/Generate new address", "clipboard");
            ui.WaitFor("clipboard: ");
            string segwit = Rest(ui);
            ui.Send("menu Addresses/Generate legacy address", "clipboard");
            ui.WaitFor("clipboard: ");
            string legacy = Rest(ui);
            Assert.StartsWith("pkt1", segwit);
            Assert.StartsWith("p", legacy);
            main = ui.Do("== End ==", "show");
            // A new address shows as itself in the first two cells, then a zero balance and 0 in
            // the last cell.
            Assert.Contains(segwit + " | " + segwit + " | 0 PKT | 0", main);
            Assert.Contains(legacy + " | " + legacy + " | 0 PKT | 0", main);

            // paid coins are spendable, a fresh coinbase is pending
            string txid = chain.Pay(segwit, 2.5m);
            // The block mined to the legacy address shows as 1000.00 pending, while the payment to
            // segwit counts as the 2.50 balance.
            chain.Mine(1, legacy);
            ui.Send("menu Wallet/Refresh");
            main = ui.WaitFor("Pending: 1000.00 PKT", 120, "show");
            Assert.Contains("Balance: 2.50 PKT", main);
            ui.Send("set tabControl1 Transactions");
            ui.WaitFor("Received | 2.50 PKT | " + txid, 60, "show");
            ui.WaitFor("== End ==");
            // The previous wait stops at the first End; a fresh show gives a whole dump for Row.
            main = ui.Do("== End ==", "show");
            Assert.Contains("| Mined | 1000.00 PKT |", main);
            // Row picks the transaction's row by its txid in the latest dump; the menu items then
            // open its explorer page and copy the id.
            ui.Send("select lvwTransactions " + Row(main, "[^\n]*" + txid), "menu lvwTransactions/View in explorer", "menu lvwTransactions/Copy transaction ID", "clipboard");
            ui.WaitFor("open: https://www.pkt.world/explorer/tx/" + txid);
            ui.WaitFor("clipboard: " + txid);

            // address context menu
            ui.Send("set tabControl1 Balance");
            ui.Send("select lvwAddresses " + Row(ui.Do("== End ==", "show"), segwit), "menu lvwAddresses/Copy address", "clipboard", "menu lvwAddresses/Open in explorer");
            ui.WaitFor("clipboard: " + segwit);
            ui.WaitFor("open: https://www.pkt.world/explorer/address/" + segwit);
            ui.Do("== Window: Set label address ==", "menu lvwAddresses/Set label");
            // After the label is set, the row shows 'Savings' and the 2.50 paid.
            ui.Do(segwit + " | Savings | 2.50 PKT", "set txtInput Savings", "click btnConfirm", "show");
            // Copying a private key first asks for consent and then for the passphrase; a wrong
            // one is refused before the right one works.
            ui.Do("Export private key --", "menu lvwAddresses/Copy private key");
            ui.Do("== Window: Unlock wallet ==", "answer yes");
            ui.Send("set txtWalletPassphrase wrong", "click button1");
            ui.WaitFor("Your wallet passphrase was not accepted", 120);
            ui.Send("answer ok", "set txtWalletPassphrase pass1", "click button1");
            ui.WaitFor("The private key has been copied", 120);
            ui.Send("answer ok", "clipboard");
            ui.WaitFor("clipboard: p2wpkh:");
            // The clipboard holds a WIF after 'p2wpkh:'; its public key must give back the same
            // segwit address.
            Assert.Equal(segwit, Key.Parse(Rest(ui), Net).PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString());

            // The seed dialog shows the same words as at creation.
            ui.Do("[txtInput] TextBox \"" + seed + "\"", "menu Wallet/Get wallet seed words");
            ui.Do("== Closed: Wallet seed words ==", "click Close");
            // The debug status names the backend type and the tip height, and the next line checks
            // that it was copied.
            ui.Do("pktnativeauto: tip " + chain.Height, "menu Wallet/Copy wallet debug status");
            ui.Do("clipboard: pktnativeauto: tip " + chain.Height, "answer ok", "clipboard");

            // a seed phrase is refused, a private key imported after the unlock
            var key = new Key();
            ui.Do("== Window: Import private key ==", "menu Addresses/Import private key");
            // Pasting the seed words as a private key is refused with a warning.
            ui.Do("trying to import a wallet seed phrase", "set txtInput " + seed, "click btnConfirm");
            // The WIF of a fresh key is taken only after the wallet is unlocked.
            ui.Do("== Window: Unlock wallet ==", "answer ok", "set txtInput " + key.GetWif(Net), "click btnConfirm");
            ui.Send("set txtWalletPassphrase pass1", "click button1");
            ui.WaitFor("== Closed: Import private key ==", 120);
            // The imported key's segwit address must appear in the grid.
            ui.WaitFor(key.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString(), 60, "show");

            // maintenance: a block height that is not a number keeps the dialog open
            ui.Send("menu Maintenance/Resync", "menu Maintenance/Resync from specific block", "set txtInput abc", "click btnConfirm", "show");
            // The box still holds 'abc', so the dialog stayed open.
            ui.WaitFor("[txtInput] TextBox \"abc\"");
            ui.Do("== Closed: Resync from specific block ==", "set txtInput 1", "click btnConfirm");
            // All maintenance items run one after the other; the final 3.50 (2.50 + 1) and no
            // 'Failed' show that they lost nothing.
            ui.Send("menu Maintenance/Drop database and resync", "menu Maintenance/Drop database and resync from genesis", "menu Maintenance/Compact wallet database");
            chain.Pay(segwit, 1m);
            chain.Mine();
            main = ui.WaitFor("Balance: 3.50 PKT", 120, "show");
            Assert.DoesNotContain("Failed", main);

            // Closing the main window ends the program.
            ui.Do("== Closed: Pkt.world Wallet", "close");
            Assert.True(ui.Exits());
        }

        [Fact]
        public void DesktopStartRestoresAWalletFromSeed()
        {
            var restored = new WalletProfile { SeedWords = Twelve };
            NativeWalletBase.InitializeKeys(restored, "").Wait();
            // The 0/0 child of the account key, as segwit, is the address the wallet's first new
            // address must equal.
            string address = ExtPubKey.Parse(restored.PublicKey, Net).Derive(new KeyPath("0/0")).PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
            using var chain = Chain(address);
            // The desktop start shows 'Loading wallet...' while it tries the default backend.
            using var ui = FirstStart("RalteTixGtk", chain, "[label1] Label \"Loading wallet...\"");
            ui.Send("set radAction restore", "set txtWalletSeed " + Twelve, "set txtWalletName Restored", "click OK");
            ui.WaitFor("[label1] Label \"Creating wallet...\"");
            ui.WaitFor("Your wallet seed is: " + Twelve + ".", 120);
            ui.Send("answer ok");
            ui.WaitFor("- Restored ==", 120, "show");
            ui.Send("menu Addresses/Generate new address", "clipboard");
            ui.WaitFor("clipboard: " + address);
            ui.Send("menu Maintenance/Drop database and resync");
            // After the resync the paid 7.00 shows on that address, with 1 in the last cell.
            ui.WaitFor(address + " | " + address + " | 7.00 PKT | 1", 120, "show");

            // the desktop start shows a progress dialog, has no trash and an Exit item
            ui.Do("[label1] Label \"Compacting database...\"", "menu Maintenance/Compact wallet database");
            ui.WaitFor("== Closed: Please wait ==", 120);
            // Here the profile manager's delete button is disabled.
            ui.Do("[btnDeleteProfile] Button \"Delete profile\" (disabled)", "menu File/Open profile manager");
            ui.Do("== Closed: Profile manager ==", "close");
            ui.Do("== Closed: Pkt.world Wallet", "menu File/Exit");
            Assert.True(ui.Exits());
        }

        [Fact]
        public void ProfileManagerLoadsEditsCreatesAndTrashesProfiles()
        {
            string home = Path.Combine(TestHome.Path, "ui-" + Guid.NewGuid().ToString("N"));
            string profiles = Path.Combine(home, ".local", "share", "SelnoTro", "profiles");
            // The profiles are written before start, so the program opens with the profile
            // manager.
            Directory.CreateDirectory(profiles);
            foreach (var profile in new[] { new WalletProfile { Name = "Alpha", Type = "pktnativeauto", DatabaseName = "alpha", SeedWords = "01010101010101010101010101010101" }, new WalletProfile { Name = "Beta", Type = "pktexplorer", SeedWords = "02020202020202020202020202020202" } })
            {
                NativeWalletBase.InitializeKeys(profile, "").Wait();
                File.WriteAllText(Path.Combine(profiles, profile.Name + ".json"), JsonSerializer.Serialize(profile));
            }
            // The chain offers version 99.0.0 to the update check.
            using var chain = Chain(update: "99.0.0");
            using var ui = new UiSession(chain: chain, home: home);
            string manager = ui.WaitFor("== Window: Profile manager ==") + ui.WaitFor("== End ==");
            Assert.Contains("item 0: \"Alpha\"", manager);
            Assert.Contains("item 1: \"Beta\"", manager);
            Assert.Contains("[btnLoadWallet] Button \"Load wallet\"\n", manager);
            ui.Send("select lvwProfiles 0", "click Load wallet");
            ui.WaitFor("- Alpha ==", 120, "show");

            // a newer version offered by the update check shows the link to the download site
            ui.WaitFor("[lnkOpenUpdateSite] LinkButton \"A new version is available\"\n", 60, "show");
            ui.Do("open: https://www.pkt.world/wallet/update", "click lnkOpenUpdateSite");
            ui.Do("open: https://www.pkt.world/wallet\n", "menu Help/Official website");

            ui.Do("[btnLoadWallet] Button \"Load wallet\" (hidden)", "menu File/Open profile manager");
            // The loaded profile Alpha cannot be deleted.
            ui.Do("You can not delete the currently loaded profile.", "select lvwProfiles 0", "click btnDeleteProfile");
            // Editing Beta, an explorer profile, shows a fixed backend type, read-only seed words
            // and a hidden URL and passphrase.
            string settings = ui.Do("== End ==", "answer ok", "select lvwProfiles 1", "click btnEditProfile");
            Assert.Contains("[cmbBackendType] DropDown \"Light-weight explorer wallet\" (disabled)", settings);
            Assert.Contains("(readonly)", Regex.Match(settings, @"\[txtSeedWords\][^\n]*").Value);
            Assert.True(Hidden(settings, "txtServerUrl") && Hidden(settings, "txtSeedPassphrase"));
            // Beta is renamed Gamma, and the list shows the new name.
            ui.Do("item 1: \"Gamma\"", "set txtProfileName Gamma", "click Save", "show");
            // The renamed profile becomes the default; its file is still Beta.json, checked below.
            ui.Send("select lvwProfiles 1", "click btnSetDefaultProfile");
            ui.Do("== Window: Create wallet ==", "click btnCreateProfile");
            // Advanced... asks a question, answered yes, and opens Profile settings.
            ui.Do("== Window: Profile settings ==", "click Advanced...", "answer yes");
            // Saving with no backend type chosen gives a warning.
            ui.Do("Select the backend type to use.", "click Save");
            ui.Send("answer ok");

            // the fields each backend type shows
            foreach (var type in new[] { "pktnative:txtServerUsername txtServerPassword chkValidateSSLCertificate", "pktwalletrpc:txtDatabaseName txtSeedWords txtSeedPassphrase", "pktexplorer:txtDatabaseName txtServerUrl txtServerUsername txtServerPassword chkValidateSSLCertificate", "pktelectrum:txtDatabaseName txtServerUsername txtServerPassword" })
            {
                // Each entry is a backend type and, after the colon, the fields it hides; each of
                // the seven fields must be hidden exactly when it is listed.
                var hidden = type.Split(':')[1].Split(' ');
                settings = ui.Do("== End ==", "set cmbBackendType " + type.Split(':')[0], "show");
                foreach (var id in new[] { "txtDatabaseName", "txtServerUrl", "txtServerUsername", "txtServerPassword", "chkValidateSSLCertificate", "txtSeedWords", "txtSeedPassphrase" })
                    Assert.True(hidden.Contains(id) == Hidden(settings, id), type + " " + id);
            }
            // A new explorer profile, Delta, is saved with a hex seed, which closes the Create
            // wallet window.
            ui.Send("set cmbBackendType pktexplorer", "set txtProfileName Delta", "set txtSeedWords 03030303030303030303030303030303", "click Save");
            ui.WaitFor("== Closed: Create wallet ==", 120);
            Assert.Contains("item 1: \"Delta\" key=Delta (selected)", ui.Do("== End ==", "show"));
            // Beta.json still marks the default after the rename and the new profile.
            Assert.Contains("\"IsDefault\":true", File.ReadAllText(Path.Combine(profiles, "Beta.json")));
            ui.Do("Are you sure you want to continue?", "click btnDeleteProfile");
            Assert.DoesNotContain("Delta", ui.Do("== End ==", "answer yes", "show"));
            // Deleting moves the profile's file into the home's .Trash folder.
            Assert.Contains("\"Name\":\"Delta\"", File.ReadAllText(Directory.GetFiles(Path.Combine(home, ".Trash"), "*.json").Single()));
            // Only Alpha and Beta are left.
            Assert.Equal(2, Directory.GetFiles(profiles, "*.json").Length);
        }
    }
}
