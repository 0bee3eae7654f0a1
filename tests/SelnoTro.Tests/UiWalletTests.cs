/*
 * Drives the wallet program's windows through UiSession command scripts against a ChainServer that
 * a shared fixture starts with payments to addresses derived from fixed seeds. Each test writes a
 * fresh home folder holding a saved wallet profile and starts a session in it. It waits for the
 * balance the fixture's payments give, then sends menu, click, set, cell and answer commands and
 * checks the text the session reports back. All tests use the fixture's one chain, and the vote
 * test mines blocks on it. The fold test routes the program's HTTP traffic through a HoldingProxy,
 * so a cancel can land while a broadcast is held. QR codes are checked by decoding the saved PNG
 * with ZXing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using ChainStandIn;
using NBitcoin;
using NBitcoin.Altcoins;
using NBitcoin.DataEncoders;
using SelnoTro.WalletBackend;
using Xunit;
using ZXing;
using static SelnoTro.Tests.UiWalletFixture;

namespace SelnoTro.Tests
{
    // The chain stand-in of the wallet windows' tests: each test's seed (32 bytes of one value)
    // has its addresses paid here, 100 blocks deep.
    public class UiWalletFixture : IDisposable
    {
        /// <summary>
        /// Every address string in the tests and fixture payments is encoded for this network, so
        /// expected rows depend on it.
        /// </summary>
        public static readonly Network Net = PacketCrypt.Instance.Mainnet;
        /// <summary>
        /// Its segwit address is paid 1.25 PKT and later imported from keys.csv in the Electrum
        /// import test.
        /// </summary>
        public static readonly Key CsvKey = new Key(Encoders.Hex.DecodeData(Seed(0x13)));
        /// <summary>
        /// Hardened child 0 of the seed-0x14 master, i.e. m/0', matching the "derivation" written
        /// into the Electrum wallet file.
        /// </summary>
        public static readonly ExtKey ElectrumAccount = ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(Seed(0x14))).Derive(0, true);
        /// <summary>
        /// The CA file sits under the test home so other sessions can be pointed at it through
        /// CaFile, as the fold test does.
        /// </summary>
        public readonly ChainServer Chain = new ChainServer { P2PPort = 0, ElectrumPort = 0, HttpPort = 0, MineInterval = 0, Blocks = 100, CaFile = Path.Combine(TestHome.Path, "ui-wallet-ca.pem") };

        /// <summary>
        /// Seed(0x11) repeats "11" 32 times, giving 64 hex digits that decode to 32 bytes of 0x11.
        /// </summary>
        public static string Seed(int n) => string.Concat(Enumerable.Repeat(n.ToString("x2"), 32));

        /// <summary>
        /// Segwit uses m/84'/0'/0'/0/index and legacy m/44'/0'/0'/0/index; Address(0x17, 0, true)
        /// is the legacy address paid 4 PKT.
        /// </summary>
        public static string Address(int seed, int index, bool legacy = false) =>
            ExtKey.CreateFromSeed(Encoders.Hex.DecodeData(Seed(seed))).Derive(new KeyPath((legacy ? "m/44'/0'/0'/0/" : "m/84'/0'/0'/0/") + index))
                .PrivateKey.PubKey.GetAddress(legacy ? ScriptPubKeyType.Legacy : ScriptPubKeyType.Segwit, Net).ToString();

        // Electrum's receiving (0) and change (1) addresses of its account m/0'.
        public static string Electrum(int change, int index) =>
            ElectrumAccount.Derive(new KeyPath(change + "/" + index)).GetPublicKey().GetAddress(ScriptPubKeyType.Segwit, Net).ToString();

        /// <summary>
        /// Seeds 0x11 and 0x12 get 10 + 2 PKT on their first two addresses, hence the 12.00 PKT
        /// balances the tests wait for.
        /// </summary>
        public UiWalletFixture()
        {
            Chain.Payments.AddRange(new[] { Tuple.Create(Address(0x11, 0), 10m), Tuple.Create(Address(0x11, 1), 2m), Tuple.Create(Address(0x12, 0), 10m), Tuple.Create(Address(0x12, 1), 2m),
                Tuple.Create(CsvKey.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString(), 1.25m), Tuple.Create(Electrum(0, 0), 2.5m), Tuple.Create(Address(0x17, 0), 3m), Tuple.Create(Address(0x17, 0, true), 4m) });
            // Indexes alternate 0,1, so each of seed 0x19's first two addresses gets five 0.5 PKT
            // outputs: 2.50 PKT in 5.
            for (int i = 0; i < 10; i++)
                Chain.Payments.Add(Tuple.Create(Address(0x19, i % 2), 0.5m));
            // Payments must all be listed before Start.
            Chain.Start();
        }

        public void Dispose()
        {
            Chain.Stop();
        }
    }

    // The wallet windows run from a start over a funded wallet: send coins, set NS vote, the
    // Electrum and seed imports, the QR code and fold coins.
    [Collection("ui")]
    public class UiWalletTests : IClassFixture<UiWalletFixture>
    {
        /// <summary>
        /// Seed 0x20 is never paid by the fixture; it is the destination of sends and votes.
        /// </summary>
        static readonly string Elsewhere = Address(0x20, 0);
        readonly ChainServer chain;

        public UiWalletTests(UiWalletFixture fixture)
        {
            chain = fixture.Chain;
        }

        // A home with the profile of a pktnativeauto wallet of the seed and its first segwit
        // addresses, and the settings' labels, as the program saves them.
        static string Home(int seed, int addresses, Dictionary<string, string> labels = null)
        {
            // A GUID-named home per call keeps profiles and settings apart between tests; the
            // folder follows the .local/share/SelnoTro layout.
            string home = Path.Combine(TestHome.Path, "ui-" + Guid.NewGuid().ToString("N")), folder = Path.Combine(home, ".local", "share", "SelnoTro");
            // Each address's Path "0/i" pairs with the m/84'/0'/0'/0/i that Address derives for
            // it.
            var profile = new WalletProfile
            {
                Name = "Funded",
                Type = "pktnativeauto",
                SeedWords = Seed(seed),
                DatabaseName = Guid.NewGuid().ToString("N"),
                Addresses = Enumerable.Range(0, addresses).Select(i => new WalletProfileAddress { Address = Address(seed, i), Path = "0/" + i, Type = "segwit" }).ToList(),
            };
            // Keys are set up with an empty password and awaited before the profile is serialized,
            // so the saved file carries what InitializeKeys sets.
            NativeWalletBase.InitializeKeys(profile, "").Wait();
            Directory.CreateDirectory(Path.Combine(folder, "profiles"));
            File.WriteAllText(Path.Combine(folder, "profiles", profile.DatabaseName + ".json"), JsonSerializer.Serialize(profile));
            // settings.json is written only when labels are given.
            if (labels != null)
                File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(new Settings { AddressLabels = labels }));
            return home;
        }

        /// <summary>
        /// Row(0, a, "8.50 PKT | 1") gives "row 0: a | a | 8.50 PKT | 1", the address appearing in
        /// two columns.
        /// </summary>
        static string Row(int row, string address, string rest) => "row " + row + ": " + address + " | " + address + " | " + rest;

        [Fact]
        public void SendCoinsInEachUnitAfterUnlockCopiesTheTransactionId()
        {
            string a0 = Address(0x11, 0);
            using var ui = new UiSession("RalteTixXamMac", chain, Home(0x11, 2));
            ui.WaitFor("Balance: 12.00 PKT", 120, "show");
            ui.Do("== Window: Send coins ==", "menu Wallet/Send coins");
            ui.WaitFor("row 1: [ ] | " + Address(0x11, 1) + " | 2 PKT", 60, "show");
            // Nothing is ticked yet, so sending must be refused with this message.
            ui.Do("No source addresses selected.", "click btnSend");
            // Row 0 is the 10 PKT address (row 1 holds 2 PKT), so every percent and all amount
            // below is taken of 10 PKT.
            ui.Send("answer ok", "set cmbSendTo " + Elsewhere, "cell lvwSourceAddresses 0 Selected true");
            // the units scale by thousandths, the percent takes a part of the ticked 10 PKT, all
            // sends up to their sum
            foreach (var (amount, unit, text) in new[] { ("1.5", "pkt", "1.5 PKT"), ("250", "mpkt", "0.25 PKT"), ("7", "upkt", "0.000007 PKT"), ("7", "npkt", "0.000000007 PKT"), ("50", "percent", "5 PKT"), ("0", "all", "up to 10 PKT") })
            {
                // Each confirmation is answered no, so nothing is sent in this loop.
                ui.Do("You are about to send " + text + " to address " + Elsewhere + ".", "set nudAmount " + amount, "set cmbAmountMultiplier " + unit, "click btnSend");
                ui.Send("answer no");
            }

            // the unlock cancelled sends nothing; then the backend refuses more than the sources hold
            ui.Do("== Window: Unlock wallet ==", "set cmbAmountMultiplier pkt", "set nudAmount 100", "click btnSend", "answer yes");
            // button2 closes the unlock window without unlocking; the output up to the next unlock
            // window must hold no failure.
            Assert.DoesNotContain("Failed", ui.Do("== Window: Unlock wallet ==", "click button2", "click btnSend", "answer yes"));
            // button1 unlocks, and 100 PKT exceeds the single ticked 10 PKT output.
            ui.Do("Failed to send coins: Insufficient funds available, found only 10 PKT in 1 unspent outputs.", "click button1");

            // After the error is dismissed, 1.5 PKT is sent and unlocked.
            ui.Do("== Window: Unlock wallet ==", "answer ok", "set nudAmount 1.5", "click btnSend", "answer yes");
            ui.Do("== Closed: Send coins ==", "click button1");
            // The clipboard line is read up to its newline and must be a 64-digit hex transaction
            // id.
            Assert.Matches("clipboard: [0-9a-f]{64}\n", ui.Do("clipboard: ", "clipboard") + ui.WaitFor("\n"));
            // 10 - 1.5 leaves 8.50 PKT on address 0, now in a single output.
            ui.WaitFor(Row(0, a0, "8.50 PKT | 1"), 60, "show");
        }

        [Fact]
        public void VoteAsCandidateThenWithdrawnAndCancelledPartWayOnTheDesktopStart()
        {
            string b0 = Address(0x12, 0), b1 = Address(0x12, 1);
            // voted is a regex whose {0} fills the candidacy box with "x" or a space; the balance
            // is left open and the vote length may read 363 or 364 days. none is address 1 left
            // with no vote.
            string voted = @"row 0: \[ \] \| " + b0 + @" \| [0-9.]+ PKT \| " + Elsewhere + @" \| \[{0}\] \| 36[34] days", none = "row 1: [ ] | " + b1 + " | 2 PKT |  | [ ] | Expired";
            using var ui = new UiSession("RalteTixGtk", chain, Home(0x12, 2));
            ui.WaitFor("Balance: 12.00 PKT", 120, "show");

            // Opens the vote form, sets target and candidacy, ticks the given rows, and confirms
            // until the unlock window shows; the caller then unlocks.
            void Vote(bool candidate, string confirm, params int[] rows)
            {
                ui.Do("== Window: Set NS vote ==", "menu Wallet/Set NS vote");
                ui.WaitFor("row 1: [ ] | " + b1, 60, "show");
                ui.Send("set cmbSendTo " + Elsewhere, "set chkCandidacy " + candidate);
                ui.Send(rows.Select(row => "cell lvwSourceAddresses " + row + " Selected true").ToArray());
                ui.Do(confirm, "click btnSend");
                ui.Do("== Window: Unlock wallet ==", "answer yes");
            }
            // the grid of a new vote form once the votes are mined
            string Votes()
            {
                ui.WaitFor("== Closed: Set NS vote ==");
                // Mining a block on the shared chain confirms the votes; the session is then
                // waited on until it reports that height.
                chain.Mine();
                ui.WaitFor("Up to date at " + chain.Height, 60, "show");
                ui.Do("== Window: Set NS vote ==", "menu Wallet/Set NS vote");
                // The grid is captured through the end marker before the form is closed.
                string seen = ui.WaitFor("row 1: [ ] | " + b1, 60, "show") + ui.WaitFor("== End ==");
                ui.Do("== Closed: Set NS vote ==", "close");
                return seen;
            }

            // Only row 0, with b0's 10 PKT, is ticked.
            Vote(true, "You are about to vote for " + Elsewhere + " using 10 PKT from 1 addresses, apply as a candidate.", 0);
            ui.Send("click button1");
            string seen = Votes();
            Assert.Matches(string.Format(voted, "x"), seen);
            Assert.Contains(none, seen);

            Vote(false, "from 1 addresses, withdraw as a candidate.", 0);
            ui.Send("click button1");
            Assert.Matches(string.Format(voted, " "), Votes());

            // Cancel is read before each address: sent with the unlock, it runs while the first
            // address's vote is made, so the second address keeps no vote.
            Vote(true, "from 2 addresses, apply as a candidate.", 0, 1);
            // Cancel goes straight after the unlock click.
            ui.Send("click button1", "click btnCancel");
            ui.WaitFor("== Window: Please wait ==");
            seen = Votes();
            // Address 0 received the vote while address 1 still shows none.
            Assert.Matches(string.Format(voted, "x"), seen);
            Assert.Contains(none, seen);
        }

        [Fact]
        public void ImportKeysFromElectrumCsvAndWalletFileKeepingLabelsRefusingEncryptedOrEmpty()
        {
            string csv = CsvKey.PubKey.GetAddress(ScriptPubKeyType.Segwit, Net).ToString();
            string r0 = Electrum(0, 0), r1 = Electrum(0, 1), c0 = Electrum(1, 0);
            // Seed 0x15 is unpaid, so the wallet starts at 0 PKT; r1 already has the label "rent"
            // in settings.
            string home = Home(0x15, 1, new Dictionary<string, string> { [r1] = "rent" });
            // One CSV row pairs the address with its key, prefixed by its script type.
            File.WriteAllText(Path.Combine(home, "keys.csv"), "address,private_key\n" + csv + ",p2wpkh:" + CsvKey.GetWif(Net) + "\n");
            // An unencrypted Electrum wallet holding the account's xprv, two receiving and one
            // change address, and labels for both receiving addresses.
            File.WriteAllText(Path.Combine(home, "wallet"), $$$"""
                {"wallet_type":"standard","seed_type":"segwit","seed_version":41,"use_encryption":false,"keystore":{"type":"bip32","derivation":"m/0'",
                "seed_type":"segwit","seed":"","xprv":"{{{ElectrumAccount.ToString(Net)}}}","xpub":"{{{ElectrumAccount.Neuter().ToString(Net)}}}"},
                "addresses":{"receiving":["{{{r0}}}","{{{r1}}}"],"change":["{{{c0}}}"]},"labels":{"{{{r0}}}":"savings","{{{r1}}}":"mine"}}
                """);
            File.WriteAllText(Path.Combine(home, "encrypted"), "QklFMQ" + Convert.ToBase64String(new byte[48]));
            File.WriteAllText(Path.Combine(home, "empty"), "");

            using var ui = new UiSession("RalteTixXamMac", chain, home);
            ui.WaitFor("Balance: 0 PKT", 120, "show");
            // The file named encrypted and the empty file must each yield "No items were found."
            // before the real imports.
            foreach (string refused in new[] { "encrypted", "empty" })
            {
                ui.Do("-- OpenFileDialog: Select Electrum wallet file", "menu Addresses/Import keys from Electrum");
                ui.Do("No items were found.", "file " + Path.Combine(home, refused));
                ui.Send("answer ok");
            }
            // keys.csv yields its one key; the wallet file yields r0, r1 and c0.
            foreach (var (file, count) in new[] { ("keys.csv", 1), ("wallet", 3) })
            {
                ui.Do("-- OpenFileDialog:", "menu Addresses/Import keys from Electrum");
                ui.Do(count + " items were found.", "file " + Path.Combine(home, file));
                ui.Do("== Window: Unlock wallet ==", "answer yes");
                ui.Do("== Closed: Unlock wallet ==", "click button1");
            }
            // 1.25 from the CSV key plus 2.5 on r0 gives 3.75 PKT.
            string seen = ui.WaitFor("Balance: 3.75 PKT", 120, "show");
            Assert.Contains(Row(1, csv, "1.25 PKT"), seen);
            Assert.Contains("row 2: " + r0 + " | savings | 2.50 PKT", seen);
            // r1 keeps its existing "rent" label rather than the wallet file's "mine", while r0
            // takes "savings" from the file.
            Assert.Contains("row 3: " + r1 + " | rent | 0 PKT", seen);
            Assert.Contains(Row(4, c0, "0 PKT"), seen);
            // The imported label must also be saved to settings.json.
            Assert.Contains("\"" + r0 + "\":\"savings\"", File.ReadAllText(Path.Combine(home, ".local", "share", "SelnoTro", "settings.json")));
        }

        [Fact]
        public void ImportAddressesFromSeedListsTheFundedOnesTicked()
        {
            string s0 = Address(0x17, 0);
            using var ui = new UiSession("RalteTixXamMac", chain, Home(0x16, 1));
            ui.WaitFor("Balance: 0 PKT", 120, "show");
            ui.Do("== Window: Import addresses from seed ==", "menu Addresses/Import addresses from seed");
            // The form starts with the wallet's own seed, which is replaced by seed 0x17 below.
            ui.WaitFor("[txtSeedWords] TextBox \"" + Seed(0x16) + "\"", 60, "show");
            ui.Send("set txtSeedWords " + Seed(0x17), "click btnSearchAddresses");
            // The search ticks both funded results: the 3 PKT segwit address at row 0 and the 4
            // PKT legacy one at row 1.
            string seen = ui.WaitFor("row 1: [x] | " + Address(0x17, 0, true) + " | 4 PKT", 120, "show");
            Assert.Contains("row 0: [x] | " + s0 + " | 3 PKT", seen);
            // With both unticked, the import is refused.
            ui.Do("Select one or more addresses to import.", "cell lvwResults 0 Selected false", "cell lvwResults 1 Selected false", "click btnImportAddresses");
            ui.Do("== Window: Unlock wallet ==", "answer ok", "cell lvwResults 0 Selected true", "click btnImportAddresses");
            ui.Do("== Closed: Import addresses from seed ==", "click button1");
            // Only the segwit address is imported, shown after the wallet's own row with 3.00 PKT
            // in 1 output.
            ui.WaitFor(Row(1, s0, "3.00 PKT | 1"), 120, "show");
        }

        // The text of the QR code in a PNG that the platform saved (RGBA rows of filter 0).
        static string ReadQrCode(string file)
        {
            byte[] png = File.ReadAllBytes(file);
            // Width and height sit in the IHDR data at bytes 16 and 20, after the 8-byte signature
            // and the chunk's length and type.
            int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
            var idat = new MemoryStream();
            // Each chunk takes 4 length, 4 type, its data and 4 CRC bytes, so the next starts 12 +
            // length further on.
            for (int at = 8, length; at < png.Length; at += 12 + length)
            {
                length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
                // Chunks whose type starts with "ID" are IDAT; their data is joined into one zlib
                // stream.
                if (png[at + 4] == 'I' && png[at + 5] == 'D')
                    idat.Write(png, at + 8, length);
            }
            idat.Position = 0;
            var rows = new MemoryStream();
            using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
                zlib.CopyTo(rows);
            // Each row is one filter byte then width*4 RGBA bytes; for width 2 rows are 9 bytes
            // and indexes 0, 9, 18… are dropped.
            var rgba = rows.ToArray().Where((_, i) => i % (1 + width * 4) != 0).ToArray();
            // Yields null when no code is decoded.
            return new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(rgba, width, height, RGBLuminanceSource.BitmapFormat.RGBA32))?.Text;
        }

        [Fact]
        public void QrCodeOfTheAddressAndThePaymentLinkIsDrawnAndCopied()
        {
            string a0 = Address(0x18, 0), file;
            using var ui = new UiSession("RalteTixXamMac", chain, Home(0x18, 1));
            ui.WaitFor("row 0: " + a0, 120, "show");
            ui.Do("== Window: QR code for " + a0 + " - Pkt.world Wallet ==", "select lvwAddresses 0", "menu lvwAddresses/Show QR code");
            // The image command saves the picture box to qr.png.
            ui.Do("saved to " + (file = Path.Combine(ui.Home, "qr.png")), "image pictureBox " + file);
            Assert.Equal(a0, ReadQrCode(file));

            // Ticking the payment link with amount 1.5 must put pkt:address?amount=1.5 on the
            // clipboard along with an image.
            Assert.Contains("clipboard: pkt:" + a0 + "?amount=1.5\n", ui.Do("clipboard image: ", "set chkPaymentLink true", "set nudAmount 1.5", "click btnCopy", "clipboard"));
            // The picture is saved again so the redrawn code is decoded.
            ui.Do("saved to " + file, "image pictureBox " + file);
            Assert.Equal("pkt:" + a0 + "?amount=1.5", ReadQrCode(file));
            ui.Do("== Closed: QR code for " + a0, "click btnClose");
        }

        // Passes the program's proxy connections on to the chain stand-in; while held, a new
        // connection waits, so a transaction's broadcast stays in flight.
        sealed class HoldingProxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose; Port reads the bound port once started.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Completed at construction, so connections pass straight through until Hold.
            /// </summary>
            TaskCompletionSource open = new TaskCompletionSource();

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public HoldingProxy(int target)
            {
                open.SetResult();
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        // Each connection waits on the open task current when it is accepted;
                        // Release completes that task.
                        var client = await listener.AcceptTcpClientAsync();
                        _ = open.Task.ContinueWith(async _ =>
                        {
                            using var server = new TcpClient();
                            using (client)
                            {
                                await server.ConnectAsync(IPAddress.Loopback, target);
                                // Copying stops when either direction ends, and both connections
                                // are then disposed.
                                await Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()));
                            }
                        });
                    }
                });
            }

            /// <summary>
            /// A fresh, uncompleted source makes connections accepted from now on wait.
            /// </summary>
            public void Hold() => open = new TaskCompletionSource();

            /// <summary>
            /// TrySetResult lets Release be called on an already-open proxy without throwing.
            /// </summary>
            public void Release() => open.TrySetResult();

            public void Dispose() => listener.Stop();
        }

        [Fact]
        public void FoldCoinsIntoOneCancelledPartWayOnTheDesktopStart()
        {
            string f0 = Address(0x19, 0), f1 = Address(0x19, 1);
            using var proxy = new HoldingProxy(chain.HttpPort);
            // The session is given the proxy's port with the chain's CA file, so its HTTP
            // connections go through the proxy.
            using var ui = new UiSession("RalteTixGtk", new ChainServer { HttpPort = proxy.Port, CaFile = chain.CaFile }, Home(0x19, 2));
            // Address 1 shows the fixture's five 0.5 PKT outputs.
            ui.WaitFor(Row(1, f1, "2.50 PKT | 5"), 120, "show");

            // Cancel is clicked while the first address's fold is held in its broadcast.
            proxy.Hold();
            ui.Do("== Window: Unlock wallet ==", "select lvwAddresses 0,1", "menu lvwAddresses/Fold coins");
            // button1 unlocks and the fold starts under the wait window.
            ui.Do("== Window: Please wait ==", "click button1");
            ui.WaitFor("[label1] Label \"Folding coins...\"", 60, "show");
            // Only the echo of the click is waited for, so cancel is made while the broadcast is
            // still held.
            ui.Do("> click btnCancel", "click btnCancel");
            // Releasing lets the held broadcast finish.
            proxy.Release();
            ui.WaitFor("== Closed: Please wait ==");
            // Address 0 was folded into 1 output; address 1, after the cancel, still has 5.
            ui.WaitFor(Row(0, f0, "2.50 PKT | 1"), 60, "show");
            Assert.Contains(Row(1, f1, "2.50 PKT | 5"), ui.WaitFor("== End =="));

            // Folding address 1 alone now completes, leaving it one output.
            ui.Do("== Window: Unlock wallet ==", "select lvwAddresses 1", "menu lvwAddresses/Fold coins");
            ui.Do("== Closed: Please wait ==", "click button1");
            ui.WaitFor(Row(1, f1, "2.50 PKT | 1"), 60, "show");
        }
    }
}
