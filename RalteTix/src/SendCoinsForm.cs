/*
 * Builds and sends a coin transaction from chosen wallet addresses to one destination. The
 * constructor fills the destination list and disables the source grid. InitAddresses then loads
 * per-address spendable balances and pre-checks the addresses passed in. On send, the checked rows
 * and the stepper value scaled by the unit drop-down give the amount; the user confirms and
 * unlocks the wallet, and SendFrom builds the transaction. The wallet is relocked afterwards, the
 * owner's view is refreshed and the transaction id is copied to the clipboard, while the
 * drop-down's change handler keeps the stepper's range matched to the chosen mode.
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
    class SendCoinsForm : Dialog
    {
        private IWalletBackend walletd;
        private ComboBox cmbSendTo;
        private GridView lvwSourceAddresses;
        private DropDown cmbAmountMultiplier;
        private NumericStepper nudAmount;
        /// <summary>
        /// Addresses to pre-check once balances load; may be null, in which case nothing starts
        /// checked.
        /// </summary>
        private string[] selectedAddresses;

        public SendCoinsForm(IWalletBackend walletd, string[] walletAddresses, string[] selectedAddresses)
        {
            this.walletd = walletd;
            this.selectedAddresses = selectedAddresses;

            XamlReader.Load(this);

            this.Icon = MainForm.ApplicationIcon;

            // Index 0 is the unscaled unit; btnSend_Click reads this index to scale the entered
            // amount.
            this.cmbAmountMultiplier.SelectedIndex = 0;
            this.cmbSendTo.DataStore = walletAddresses.Select(address => new AddressGridItem() { 
                Address = address,
                Label = Settings.Default.GetWalletAddressLabel(address) ?? address,
            });

            // Stays disabled until InitAddresses has filled it, so no source can be picked before
            // balances are known.
            lvwSourceAddresses.Enabled = false;

            Application.Instance.AsyncInvoke(InitAddresses);
        }

        private async void InitAddresses()
        {
            AddressBalance[] addresses;
            try
            {
                addresses = await walletd.GetAddressBalances(1, false);
            }
            catch (Exception ex)
            {
                // The form may have been closed during the await, so no message box is parented to
                // a disposed form.
                if (!IsDisposed)
                    MessageBox.Show(this, "Failed to load the address balances: " + ex.Message + ".", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }
            var items = new List<AddressGridItem>();
            foreach (var addr in addresses)
            {
                string address = addr.Address;
                string label = Settings.Default.GetWalletAddressLabel(address) ?? address;

                // Spendable is the formatted display text, while SpendableValue keeps the raw
                // amount used for sums.
                items.Add(new AddressGridItem()
                {
                    Address = address,
                    Label = label,
                    Spendable = PktWalletUtil.FormatPktAmount(addr.Spendable, false),
                    SpendableValue = addr.Spendable,
                    Selected = selectedAddresses != null ? Array.IndexOf(selectedAddresses, address) != -1 : false,
                });
            }
            // Same guard: controls are left alone if the form closed while balances were loading.
            if (IsDisposed) return;
            lvwSourceAddresses.DataStore = items;
            lvwSourceAddresses.Enabled = true;
        }

        /// <summary>
        /// Sums SpendableValue over checked rows and returns 0 when the grid has not loaded or
        /// nothing is checked; it feeds both the percentage mode and the "up to" figure in the
        /// confirmation.
        /// </summary>
        private decimal CalculateMaximumAmount()
        {
            decimal sum = 0;
            if (lvwSourceAddresses.DataStore != null)
                foreach (AddressGridItem item in lvwSourceAddresses.DataStore)
                    if (item.Selected) sum += item.SpendableValue;
            return sum;
        }

        /// <summary>
        /// Item type for both the destination combo and the source grid; ToString gives the label,
        /// falling back to the address.
        /// </summary>
        class AddressGridItem
        {
            public string Label { get; set; }
            public string Address { get; set; }
            public string Spendable { get; set; }
            public decimal SpendableValue { get; set; }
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

            decimal amount = (decimal)nudAmount.Value;
            // Scales the stepper value by the chosen unit: for example, 2500 with index 1 gives
            // 2.5. With index 4 the value is a percentage of the checked total, so 50 with checked
            // balances of 200 and 100 gives 300 × 50 × 0.01 = 150. Index 5 sends 0, which the
            // confirmation presents as up to the whole checked total. Any other index, such as -1
            // when nothing is selected, becomes -1 and is rejected below.
            switch (cmbAmountMultiplier.SelectedIndex)
            {
                case 0: amount *= 1m; break;
                case 1: amount *= 0.001m; break;
                case 2: amount *= 0.000001m; break;
                case 3: amount *= 0.000000001m; break;
                case 4: amount = CalculateMaximumAmount() * amount * 0.01m; break;
                case 5: amount = 0; break;
                default: amount = -1; break;
            }
            if (amount < 0) //PKT-15-022: Check for if an incorrect value is chosen.
            {
                MessageBox.Show(this, "Incorrect amount specified.", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                return;
            }

            // Uses the key of the picked list entry, falling back to the typed text when
            // SelectedKey is null, so a destination outside the wallet can be entered.
            string sendTo = cmbSendTo.SelectedKey ?? cmbSendTo.Text;
            if (MessageBox.Show(this, String.Format("You are about to send {0}{1} to address {2}. Are you sure you want to continue?",
                amount == 0 ? "up to " : String.Empty,
                PktWalletUtil.FormatPktAmount(amount == 0 ? CalculateMaximumAmount() : amount, false),
                sendTo
                ), this.Title, MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.No) != DialogResult.Yes) return;

            var unlockForm = new UnlockWalletForm(walletd);
            // Leaving the unlock dialog without success ends here, before anything is sent or
            // locked.
            if (unlockForm.ShowModal(this) != DialogResult.Ok) return;

            string txid;
            await using (var progress = await new WalletUISupport(this).ShowProgressIndicator("Creating transaction..."))
            {
                try
                {
                    // The inner catch returns on failure, so txid is always assigned past this
                    // block; the outer finally still relocks the wallet on that return.
                    try
                    {
                        txid = await walletd.SendFrom(sendTo, amount, sourceAddresses.ToArray());
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Failed to send coins: " + ex.Message + ".", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                        return;
                    }
                }
                finally
                {
                    await walletd.Lock();
                }
            }
            // The owner's list is refreshed only when the dialog was opened from a MainForm.
            if (Owner is MainForm owner) owner.refreshToolStripMenuItem_Click(sender, e);
            this.Close();
            // Set after Close, so the id is ready to paste once the dialog is gone.
            PlatformServices.SetClipboardText(txid);
        }

        private void cmbAmountMultiplier_SelectedIndexChanged(object sender, EventArgs e)
        {
            // In percentage mode (index 4) the stepper is capped at 100; mode 5 ignores the
            // stepper, so it is disabled; every other unit allows up to 1000000000.
            if (cmbAmountMultiplier.SelectedIndex == 4)
            {
                nudAmount.MaxValue = 100;
                nudAmount.Enabled = true;
            }
            else if (cmbAmountMultiplier.SelectedIndex == 5)
            {
                nudAmount.Enabled = false;
            }
            else
            {
                nudAmount.MaxValue = 1000000000;
                nudAmount.Enabled = true;
            }
        }
    }
}
