/*
 * Asks for the wallet passphrase and unlocks the backend, setting DialogResult.Ok only after
 * Unlock succeeds; callers show it modally and continue only on Ok. A rejected passphrase keeps
 * the dialog open for another try.
 */
using System;
using System.Threading.Tasks;
using Eto.Forms;

using Eto.Serialization.Xaml;

using SelnoTro;

namespace RalteTix
{
    class UnlockWalletForm : Dialog<DialogResult>
    {
        private IWalletBackend walletd;
        private Button button1;
        private Button button2;
        private PasswordBox txtWalletPassphrase;

        public UnlockWalletForm(IWalletBackend walletd)
        {
            this.walletd = walletd;

            XamlReader.Load(this);

            this.DefaultButton = button1;
            this.AbortButton = button2;
            this.Icon = MainForm.ApplicationIcon;
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            string passphrase = txtWalletPassphrase.Text;
            // Controls are disabled during the await so the passphrase cannot be submitted twice;
            // the catch re-enables them.
            button1.Enabled = button2.Enabled = txtWalletPassphrase.Enabled = false;
            try
            {
                await walletd.Unlock(passphrase, 30);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Your wallet passphrase was not accepted: " + ex.Message + ". Please try again.", this.Title, MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Yes);
                button1.Enabled = button2.Enabled = txtWalletPassphrase.Enabled = true;
                return;
            }
            this.Result = DialogResult.Ok;
            this.Close();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            this.Result = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Unlocks with the current passphrase text without closing the dialog; it returns true on
        /// success and lets exceptions reach the caller.
        /// </summary>
        public async Task<bool> Unlock()
        {
            await walletd.Unlock(this.txtWalletPassphrase.Text, 30);
            return true;
        }
    }
}
