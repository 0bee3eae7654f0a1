/*
 * Lets the user choose the mining payout address, miner mode, thread count and auto-start flag.
 * The constructor loads each control from Settings.Default, and btnApply_Click writes the values
 * back and saves them. The dialog result starts as Cancel and becomes Yes only after saving, so
 * callers can tell whether anything changed.
 */
using Eto.Forms;
using Eto.Serialization.Xaml;
using SelnoTro;
using SelnoTro.Miner;
using System;
using System.Linq;

namespace RalteTix
{
    public class MinerSettingsDialog : Eto.Forms.Dialog<Eto.Forms.DialogResult>
    {
        ComboBox cmbWalletAddress;
        DropDown cmbMinerMode;
        NumericStepper nudThreads;
        CheckBox chkAutoStart;

        public MinerSettingsDialog(string[] walletAddresses)
        {
            XamlReader.Load(this);

            this.Icon = MainForm.ApplicationIcon;

            var settings = Settings.Default;

            // Populate wallet address combobox
            cmbWalletAddress.Items.AddRange(walletAddresses.Select(address =>
            {
                return new ListItem { Key = address, Text = SelnoTro.Settings.Default.GetWalletAddressLabel(address) ?? address };
            }));

            // Selecting by key matches the stored address against the address keys, not the labels
            // shown; SelectedKey stays null when no entry matches.
            cmbWalletAddress.SelectedKey = settings.MiningWalletAddress;
            // If the stored address is not in the loaded list, show it as text so it's visible to the user
            if (cmbWalletAddress.SelectedKey == null)
                cmbWalletAddress.Text = settings.MiningWalletAddress;

            // Populate Miner Mode combobox
            cmbMinerMode.Items.AddRange(PoolMiner.GetSupportedModes().Select(x => new ListItem
            {
                Key = x.Key.ToString(),
                Text = x.Value
            }));
            cmbMinerMode.SelectedKey = settings.MinerMode.ToString();

            nudThreads.Value = settings.MiningThreads;
            // The upper limit is twice the logical processor count, e.g. 16 on an 8-processor
            // machine.
            nudThreads.MaxValue = Environment.ProcessorCount * 2;
            chkAutoStart.Checked = settings.MiningAutoStart;

            Result = DialogResult.Cancel;
        }

        class AddressGridItem
        {
            public string Label { get; set; }
            public string Address { get; set; }

            public override string ToString()
            {
                return Label ?? Address;
            }
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            var settings = Settings.Default;

            // A listed entry yields its address key; otherwise the text in the box is saved, which
            // is either what the user typed or the unmatched stored address.
            settings.MiningWalletAddress = cmbWalletAddress.SelectedKey ?? cmbWalletAddress.Text;
            settings.MiningThreads = (int)nudThreads.Value;
            settings.MiningAutoStart = chkAutoStart.Checked == true;
            // With no mode selected the key falls back to "0", so Parse always receives a number
            // string.
            settings.MinerMode = Int32.Parse(cmbMinerMode.SelectedKey ?? "0");
            settings.Save();

            Result = DialogResult.Yes;
            Close();
        }
    }
}
