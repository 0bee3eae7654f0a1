/*
 * Shows a modal dialog that creates or restores a wallet, or hands off to an advanced profile
 * editor. The constructor loads the layout from XAML. The radio list's selected key ("create" or
 * "restore") decides which inputs are enabled and what kind of wallet is made. Both the create
 * path and a confirmed profile editor set Profile, set the result to Ok and close the dialog.
 */
using System;
using Eto.Forms;
using Eto.Serialization.Xaml;
using SelnoTro;
using SelnoTro.UISupport;

namespace RalteTix
{
    internal class CreateWalletForm : Dialog<DialogResult>
    {
        private TextBox txtWalletSeed;
        private TextBox txtWalletName;
        private PasswordBox txtWalletPassphrase;
        private PasswordBox txtRepeatPassphrase;
        private Label lblWalletSeed;
        private Label lblRepeatPassphrase;
        private Button button1;
        private RadioButtonList radAction;

        public WalletProfile Profile { get; private set; }

        public CreateWalletForm()
        {
            // Fills the control fields, so it must run before any code touches them.
            XamlReader.Load(this);
            Icon = MainForm.ApplicationIcon;
            // Called directly with null arguments so the enabled inputs match the initial
            // selection.
            radCreateNewWallet_CheckedChanged(this, null);
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            var creationResult = await UITasks.CreateStandardWallet(new WalletUISupport(this),
                this.radAction.SelectedKey == "restore",
                txtWalletSeed.Text, txtWalletPassphrase.Text, txtRepeatPassphrase.Text, txtWalletName.Text);
            // A false first item leaves the dialog open and Profile unchanged.
            if (!creationResult.Item1)
                return;
            Profile = creationResult.Item2;

            MessageBox.Show(this, $"The wallet has been created. Your wallet seed is: {creationResult.Item3}. Please write down your wallet seed and memorize your wallet passphrase!", Title);
            Result = DialogResult.Ok;
            Close();
        }

        private void radCreateNewWallet_CheckedChanged(object sender, EventArgs e)
        {
            // If neither key is selected, both the seed input and the repeat-passphrase input are
            // disabled.
            lblWalletSeed.Enabled = txtWalletSeed.Enabled = this.radAction.SelectedKey == "restore";
            lblRepeatPassphrase.Enabled = txtRepeatPassphrase.Enabled = this.radAction.SelectedKey == "create";            
        }

        private void btnOpenProfileManager_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Support for advanced wallet configuration profiles is currently experimental and not recommended for use unless you have been instructed to do so by the documentation or via the support chat. Do you want to continue?", Title, MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
                return;
            var profile = new WalletProfile();
            using (var dlg = new ProfileSettingsForm(profile))
            {
                // Hidden while the editor runs modally on Owner, and shown again only when the
                // editor is not confirmed.
                Visible = false;
                if (dlg.ShowModal(Owner) == DialogResult.Ok)
                {
                    // The same instance given to ProfileSettingsForm becomes Profile.
                    Profile = profile;
                    Result = DialogResult.Ok;
                    Close();
                    return;
                }
                Visible = true;
            }
        }
    }
}
