/*
 * Edits a WalletProfile's settings and, for a profile with no backend type yet, creates the
 * wallet. The constructor copies the profile's values into the controls and decides whether the
 * profile is new. cmbBackendType_SelectedIndexChanged shows only the fields the chosen backend
 * uses. btnSaveProfile_Click writes back just those fields, initializes a new wallet with the seed
 * passphrase, saves the profile and closes with Ok.
 */
using System;
using System.Collections.Generic;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using SelnoTro;

namespace RalteTix
{
    class ProfileSettingsForm : Dialog<DialogResult>
    {
        WalletProfile profile;
        bool isNew;
        TextBox txtProfileName;
        TextBox txtDatabaseName;
        TextBox txtServerUrl;
        TextBox txtServerUsername;
        TextBox txtSeedWords;
        PasswordBox txtServerPassword;
        PasswordBox txtSeedPassphrase;
        CheckBox chkValidateSSLCertificate;
        DropDown cmbBackendType;

        public ProfileSettingsForm(WalletProfile profile)
        {
            this.profile = profile;
            Eto.Serialization.Xaml.XamlReader.Load(this);
            Icon = MainForm.ApplicationIcon;

            // The keys are the type strings stored in WalletProfile.Type and compared in both
            // switch statements below; the values are the labels shown.
            cmbBackendType.DataStore = new object[]
            {
                new KeyValuePair<string, string>("pktwallet", "Full-node PKT wallet"),
                new KeyValuePair<string, string>("pktwalletrpc", "Remote PKT wallet RPC"),
                new KeyValuePair<string, string>("pktexplorer", "Light-weight explorer wallet"),
                new KeyValuePair<string, string>("pktnative", "Experimental native wallet"),
                new KeyValuePair<string, string>("pktelectrum", "Light-weight electrum wallet"),
                new KeyValuePair<string, string>("pktnativeelectrum", "Local database electrum wallet"),
                new KeyValuePair<string, string>("pktnativeauto", "Hybrid native wallet (pktd/electrum)")
            };

            txtProfileName.Text = profile.Name;
            cmbBackendType.SelectedKey = profile.Type;
            txtDatabaseName.Text = profile.DatabaseName;
            txtServerUrl.Text = profile.URL;
            txtServerUsername.Text = profile.Username;
            txtServerPassword.Text = profile.Password;
            chkValidateSSLCertificate.Checked = profile.ValidateCertificate;
            txtSeedWords.Text = profile.SeedWords;

            // A profile counts as new exactly when its type is null or empty.
            isNew = String.IsNullOrEmpty(profile.Type);
            if (isNew)
            {
                // New profiles get a generated database name, "db" followed by a non-negative
                // random integer such as "db184203771", and placeholder credentials of "x".
                txtDatabaseName.Text = "db" + new Random().Next();
                txtServerUsername.Text = "x";
                txtServerPassword.Text = "x";
            }
            else
            {
                // For existing profiles the save handler never writes back the backend, seed words
                // or database name, so these controls are locked. The passphrase is read only when
                // initializing a new wallet, so it is hidden.
                cmbBackendType.Enabled = false;
                txtSeedWords.ReadOnly = true;
                txtSeedPassphrase.Visible = false;
                txtDatabaseName.ReadOnly = true;
            }
        }

        async void btnSaveProfile_Click(object sender, EventArgs e)
        {
            // For an existing profile the stored type decides which fields are saved, regardless
            // of the dropdown.
            var type = isNew ? cmbBackendType.SelectedKey : profile.Type;
            switch (type)
            {
                case "pktwallet":
                case "pktnative":
                case "pktnativeelectrum":
                case "pktnativeauto":
                    profile.URL = txtServerUrl.Text;
                    if (isNew)
                        profile.DatabaseName = txtDatabaseName.Text;
                    if (isNew)
                        profile.SeedWords = txtSeedWords.Text;
                    break;
                // Only the RPC backend takes username and password, and it and the Electrum backend
                // the certificate check; other types keep their stored values.
                case "pktwalletrpc":
                    profile.URL = txtServerUrl.Text;
                    profile.Username = txtServerUsername.Text;
                    profile.Password = txtServerPassword.Text;
                    profile.ValidateCertificate = chkValidateSSLCertificate.Checked == true;
                    break;
                case "pktexplorer":
                    if (isNew)
                        profile.SeedWords = txtSeedWords.Text;
                    break;
                case "pktelectrum":
                    profile.URL = txtServerUrl.Text;
                    profile.ValidateCertificate = chkValidateSSLCertificate.Checked == true;
                    if (isNew)
                        profile.SeedWords = txtSeedWords.Text;
                    break;
                // Nothing on the profile has changed yet when this branch returns, because all
                // writes happen inside the matched cases.
                default:
                    MessageBox.Show(this, "Select the backend type to use.", Title, MessageBoxButtons.OK, MessageBoxType.Error);
                    return;
            }

            profile.Name = txtProfileName.Text;

            if (isNew)
            {
                profile.Type = type;

                // Disable the dialog until the wallet has been created
                Enabled = false;

                // On failure the dialog is re-enabled so the user can retry and Save is skipped;
                // field values already copied to the profile stay on it.
                var success = await profile.Initialize(txtSeedPassphrase.Text);
                if (!success)
                {
                    Enabled = true;
                    return;
                }
            }

            // Existing profiles skip initialization and are saved straight away.
            profile.Save(null);

            Result = DialogResult.Ok;
            Close();
        }

        void cmbBackendType_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (cmbBackendType.SelectedKey)
            {
                case "pktnative":
                case "pktwallet":
                case "pktnativeelectrum":
                case "pktnativeauto":
                    txtServerUrl.Visible = txtDatabaseName.Visible = txtSeedWords.Visible = true;
                    chkValidateSSLCertificate.Visible = txtServerUsername.Visible = txtServerPassword.Visible = false;
                    // The passphrase box appears only for new profiles, matching the constructor
                    // hiding it for existing ones.
                    txtSeedPassphrase.Visible = isNew;
                    break;
                case "pktwalletrpc":
                    // The save handler never reads seed words, database name or passphrase for the
                    // RPC type, so they are hidden.
                    txtDatabaseName.Visible = txtSeedWords.Visible = txtSeedPassphrase.Visible = false;
                    chkValidateSSLCertificate.Visible = txtServerUrl.Visible = txtServerUsername.Visible = txtServerPassword.Visible = true;
                    break;
                case "pktexplorer":
                    chkValidateSSLCertificate.Visible = txtDatabaseName.Visible = txtServerUrl.Visible = txtServerUsername.Visible = txtServerPassword.Visible = false;
                    txtSeedPassphrase.Visible = isNew;
                    txtSeedWords.Visible = true;
                    break;
                case "pktelectrum":
                    txtDatabaseName.Visible = txtServerUsername.Visible = txtServerPassword.Visible = false;
                    chkValidateSSLCertificate.Visible = txtServerUrl.Visible = true;
                    txtSeedPassphrase.Visible = isNew;
                    txtSeedWords.Visible = true;
                    break;
                default:
                    // With no backend selected, only the server and database fields are hidden;
                    // seed words and passphrase keep their previous visibility.
                    chkValidateSSLCertificate.Visible = txtDatabaseName.Visible = txtServerUrl.Visible = txtServerUsername.Visible = txtServerPassword.Visible = false;
                    break;
            }
        }
    }
}
