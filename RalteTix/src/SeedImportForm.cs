/*
 * Lets the user recover addresses from a seed phrase and import the chosen ones into the wallet.
 * After construction, the seed box is filled from the wallet's own seed when that can be read. A
 * search derives addresses from the seed and optional passphrase and lists them with balances in
 * the grid. Import takes the checked rows, asks for the wallet passphrase, imports each private
 * key and closes. The grid's data store is the state shared between search and import, and the
 * wallet is locked again after every import that got past unlocking.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;

using Eto.Serialization.Xaml;
using SelnoTro;

namespace RalteTix
{
    public class SeedImportForm : Dialog
    {
        IWalletBackend wallet;
        private TextBox txtSeedWords;
        private PasswordBox txtSeedPassphrase;
        private GridView lvwResults;
        private Button btnSearchAddresses;

        /// <summary>
        /// Row bound to the results grid; Key and Legacy travel with each row and are passed
        /// unchanged to ImportPrivateKey.
        /// </summary>
        class ListViewItem
        {
            public bool Selected { get; set; }
            public string Address { get; set; }
            public string Balance { get; set; }

            public string Key { get; set; }
            public bool Legacy { get; set; }
        }

        public SeedImportForm(IWalletBackend wallet)
        {
            this.wallet = wallet;

            XamlReader.Load(this);

            this.Icon = MainForm.ApplicationIcon;

            // Queued through AsyncInvoke so the seed lookup runs later on the UI thread instead of
            // inside the constructor.
            Application.Instance.AsyncInvoke(SeedImportForm_Load);
        }

        private async void SeedImportForm_Load()
        {
            // Any failure reading the seed is swallowed, and an empty or null seed leaves the box
            // untouched, so the user can still type a seed by hand.
            try
            {
                string seed = await wallet.GetWalletSeed();
                if (!string.IsNullOrEmpty(seed)) txtSeedWords.Text = seed;
            }
            catch { }
        }

        private async void btnSearchAddresses_Click(object sender, EventArgs e)
        {
            // Disposed when the method returns, including the early return after an error.
            await using var progress = await new WalletUISupport(this).ShowProgressIndicator("Searching addresses...");

            // Clearing the grid first means a failed search leaves no stale rows, and an import
            // click during the search finds no list and is refused.
            lvwResults.DataStore = null;
            IList<Tuple<string, string, bool, decimal>> foundAddresses;
            try
            {
                foundAddresses = await WalletAddressImporter.GetActiveAddressesFromSeed(
                    txtSeedWords.Text,
                    txtSeedPassphrase.Text
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The operation failed. Please make sure that your seed is in a supported format and your passphrase is correct." +
                    Environment.NewLine + ex.Message, this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }
            var items = new List<ListViewItem>();
            foreach (var foundAddress in foundAddresses)
            {
                // Each tuple holds address, key, legacy flag and balance in that order; rows with
                // a positive balance start checked, so zero-balance addresses are listed but
                // skipped unless the user ticks them.
                items.Add(new ListViewItem()
                {
                    Address = foundAddress.Item1,
                    Balance = PktWalletUtil.FormatPktAmount(foundAddress.Item4, false),
                    Selected = foundAddress.Item4 > 0,
                    Key = foundAddress.Item2,
                    Legacy = foundAddress.Item3,
                });
            }
            lvwResults.DataStore = items;
        }

        private async void btnImportAddresses_Click(object sender, EventArgs e)
        {
            // The cast yields null before any successful search, so that case gets the same
            // warning as an empty selection.
            List<ListViewItem> import = lvwResults.DataStore as List<ListViewItem>;
            if (import != null) import = import.FindAll(x => x.Selected);
            if (import == null || import.Count == 0)
            {
                MessageBox.Show(this, "Select one or more addresses to import.", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }

            var unlockForm = new UnlockWalletForm(wallet);
            // Cancelling the unlock returns before the try, so Lock is not called.
            if (unlockForm.ShowModal(this) != DialogResult.Ok) return;

            try
            {
                await using (var progress = await new WalletUISupport(this).ShowProgressIndicator("Importing addresses..."))
                {
                    foreach (var item in import)
                    {
                        // A failing key is reported and skipped, so one bad address does not stop
                        // the remaining ones from importing.
                        try
                        {
                            await wallet.ImportPrivateKey(item.Key, item.Legacy);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, "Failed to import address " + item.Address + ": " + ex.Message + ".",
                                this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                        }
                    }
                }

                this.Close();
            }
            finally
            {
                // Runs whether importing finished or threw, so the wallet does not stay unlocked.
                await wallet.Lock();
            }
        }
    }
}
