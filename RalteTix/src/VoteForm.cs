/*
 * Casts or withdraws a vote and candidacy from chosen wallet addresses. InitAddresses loads each
 * address's balance, current vote, candidacy flag and vote expiry into the source grid. On send,
 * the checked addresses are confirmed and the wallet is unlocked; SetVote is then called once per
 * address with the same target and candidacy flag. After unlocking, the wallet is relocked on
 * every path, a failure reloads the grid with the attempted addresses still checked, and success
 * closes the dialog. selectedAddresses carries the checked set from a failed run into that reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

using Eto.Serialization.Xaml;

using SelnoTro;

namespace RalteTix
{
    class VoteForm : Dialog
    {
        private IWalletBackend walletd;
        private ComboBox cmbSendTo;
        private GridView lvwSourceAddresses;
        private CheckBox chkCandidacy;
        /// <summary>
        /// Addresses to pre-check on each load; replaced after a failed vote so the same addresses
        /// stay checked.
        /// </summary>
        private string[] selectedAddresses;

        public VoteForm(IWalletBackend walletd, string[] walletAddresses, string[] selectedAddresses)
        {
            this.walletd = walletd;
            this.selectedAddresses = selectedAddresses;

            XamlReader.Load(this);

            this.Icon = MainForm.ApplicationIcon;

            this.cmbSendTo.DataStore = walletAddresses.Select(address => new AddressGridItem()
            {
                Address = address,
                Label = Settings.Default.GetWalletAddressLabel(address) ?? address,
            });

            lvwSourceAddresses.Enabled = false;

            Application.Instance.AsyncInvoke(InitAddresses);
        }

        private async void InitAddresses()
        {
            // InitAddresses also runs again after a failed vote, so it guards against a closed
            // form and disables the grid while reloading.
            if (IsDisposed) return;
            lvwSourceAddresses.Enabled = false;
            AddressVote[] addresses;
            try
            {
                addresses = await walletd.GetAddressVotes();
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                    MessageBox.Show(this, "Failed to load the address balances: " + ex.Message + ".", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }
            var items = new List<AddressGridItem>();
            foreach (var addr in addresses)
            {
                string address = addr.Address;

                // Whole days left until the vote expires: for example, 12.7 days shows as "12
                // days", 0.4 as "0 days", and any past expiry as "Expired".
                double expires = addr.NSVoteExpires.Subtract(DateTimeOffset.UtcNow).TotalDays;
                items.Add(new AddressGridItem()
                {
                    Address = addr.Address,
                    Label = Settings.Default.GetWalletAddressLabel(addr.Address) ?? addr.Address,
                    Balance = PktWalletUtil.FormatPktAmount(addr.Balance, false),
                    BalanceValue = addr.Balance,
                    CurrentVoteLabel = Settings.Default.GetWalletAddressLabel(addr.NSVoteFor) ?? addr.NSVoteFor,
                    IsCandidate = addr.NSCandidate,
                    Expiration = expires < 0 ? "Expired" : Math.Floor(expires).ToString() + " days",
                    Selected = selectedAddresses != null ? Array.IndexOf(selectedAddresses, address) != -1 : false,
                });
            }
            if (IsDisposed) return;
            lvwSourceAddresses.DataStore = items;
            lvwSourceAddresses.Enabled = true;
        }

        /// <summary>
        /// Total balance of checked rows, 0 before loading; it only feeds the confirmation text.
        /// </summary>
        private decimal CalculateSelectedBalance()
        {
            decimal sum = 0;
            if (lvwSourceAddresses.DataStore != null)
                foreach (AddressGridItem item in lvwSourceAddresses.DataStore)
                    if (item.Selected) sum += item.BalanceValue;
            return sum;
        }

        /// <summary>
        /// Grid row for the source list and item type for the vote target combo; ToString shows the
        /// label or, failing that, the address.
        /// </summary>
        class AddressGridItem
        {
            public string Label { get; set; }
            public string Address { get; set; }
            public string Balance { get; set; }
            public decimal BalanceValue { get; set; }
            public string CurrentVoteLabel { get; set; }
            public bool IsCandidate { get; set; }
            public string Expiration { get; set; }
            public bool Selected { get; set; }

            public override string ToString() => Label ?? Address;
        }

        private async void btnSend_Click(object sender, EventArgs e)
        {
            List<string> sourceAddresses = new List<string>();
            if (lvwSourceAddresses.DataStore != null)
                foreach (AddressGridItem item in lvwSourceAddresses.DataStore)
                    if (item.Selected) sourceAddresses.Add(item.Address);
            if (sourceAddresses.Count == 0)
            {
                MessageBox.Show(this, "No source addresses selected.", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }

            // The target is the key of the picked entry, or the typed text when SelectedKey is
            // null.
            string voteFor = cmbSendTo.SelectedKey ?? cmbSendTo.Text;
            // The checkbox picks "apply" or "withdraw" in the message; an indeterminate state
            // counts as unchecked through GetValueOrDefault.
            if (MessageBox.Show(this, String.Format("You are about to vote for {0} using {1} from {2} addresses, {3} as a candidate. A small transaction fee will be deducted from your balance. Are you sure you want to continue?",
                voteFor,
                PktWalletUtil.FormatPktAmount(CalculateSelectedBalance(), false),
                sourceAddresses.Count,
                chkCandidacy.Checked.GetValueOrDefault() ? "apply" : "withdraw"
                ), this.Title, MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No) != DialogResult.Yes) return;

            var unlockForm = new UnlockWalletForm(walletd);
            if (unlockForm.ShowModal(this) != DialogResult.Ok) return;

            Exception error = null;
            await using (var progress = await new WalletUISupport(this).ShowProgressIndicator("Creating voting transactions..."))
            {
                // Cancellation is checked before each address, so votes already sent stay in place
                // and the loop simply stops; a cancelled run is not treated as an error and closes
                // the dialog.
                progress.Cancelable = true;

                // The try wraps the whole loop, so the first failing SetVote skips all remaining
                // addresses.
                try
                {
                    foreach (string address in sourceAddresses)
                    {
                        if (progress.CancellationToken.IsCancellationRequested)
                            break;
                        await walletd.SetVote(address, voteFor, chkCandidacy.Checked.GetValueOrDefault());
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    // Lock runs on success, cancellation and failure alike.
                    await walletd.Lock();
                }
            }

            // Refreshed before the error check, so the owner is updated even when only some
            // addresses got their vote.
            if (Owner is MainForm owner) owner.refreshToolStripMenuItem_Click(sender, e);

            if (error != null)
            {
                MessageBox.Show(this, "Failed to create voting transaction: " + error.Message + ".", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                // Keeps the attempted addresses checked in the reload; InitAddresses is not
                // awaited, so it continues after this handler returns.
                selectedAddresses = sourceAddresses.ToArray();
                InitAddresses();
            }
            else
            {
                this.Close();
            }
        }
    }
}
