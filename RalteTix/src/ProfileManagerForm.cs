/*
 * Lists the wallet profiles and lets the user load, edit, create, delete or mark one as default.
 * Each action on a selected profile first goes through TryLockProfile, which checks that the
 * profile's lock can be taken before anything changes. The profile already loaded by this instance
 * is used as Settings.CurrentProfile and is not locked or unlocked here. Edit and set-default hold
 * the lock while they change the profile and release it in a finally block, and ReloadProfiles
 * rebuilds the list after changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using SelnoTro;

namespace RalteTix
{
    class ProfileManagerForm : Dialog<DialogResult>
    {
        Button btnLoadWallet;
        Button btnDeleteProfile;
        ListBox lvwProfiles;

        public WalletProfile SelectedProfile { get; set; }

        /// <summary>
        /// Hiding the load button also turns off loading by double-click, since
        /// lvwProfiles_DoubleClick checks the same visibility.
        /// </summary>
        public bool CanLoadWallet
        {
            get { return btnLoadWallet.Visible; }
            set { btnLoadWallet.Visible = value; }
        }

        public ProfileManagerForm()
        {
            Eto.Serialization.Xaml.XamlReader.Load(this);
            Icon = MainForm.ApplicationIcon;
            // Deletion moves files to the trash, so the button is enabled only on platforms that
            // report trash support.
            btnDeleteProfile.Enabled = PlatformServices.Instance.CanMoveFileToTrash;
            ReloadProfiles();
        }

        void ReloadProfiles()
        {
            var profiles = new List<ListItem>();
            ListItem defaultItem = null;
            foreach (var profile in Settings.Default.GetProfiles())
            {
                var item = new ListItem
                {
                    Tag = profile,
                    Text = String.IsNullOrWhiteSpace(profile.Name) ? "Unnamed profile" : profile.Name,
                };
                profiles.Add(item);

                if (profile.IsDefault)
                    defaultItem = item;
            }
            // The default item is found before sorting, so the sort order does not affect which
            // entry gets selected; with no default profile, nothing is selected.
            profiles.Sort((a, b) => a.Text.CompareTo(b.Text));
            lvwProfiles.Items.Clear();
            lvwProfiles.Items.AddRange(profiles);
            lvwProfiles.SelectedValue = defaultItem;
        }

        WalletProfile TryLockProfile()
        {
            var item = lvwProfiles.SelectedValue as ListItem;
            if (item == null)
            {
                MessageBox.Show(this, "Select a profile from the list.", Title, MessageBoxButtons.OK, MessageBoxType.Error);
                return null;
            }
            var profile = item.Tag as WalletProfile;

            // The profile loaded by this instance is already held, so locking it again would fail;
            // the existing object is returned instead of running the probe.
            if (Settings.CurrentProfile != null && profile.ProfilePath == Settings.CurrentProfile.ProfilePath)
                return Settings.CurrentProfile;

            try
            {
                // Taking and immediately releasing the lock only tests whether it is available; an
                // IOException means another process holds it.
                profile.Lock().Unlock();
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(this, "The selected profile could not be opened. The profile may be in use by another instance of the wallet. Close any other open Pkt.world Wallets and try again.", Title, MessageBoxButtons.OK, MessageBoxType.Error);
                return null;
            }
            return profile;
        }

        void btnLoadWallet_Click(object sender, EventArgs e)
        {
            SelectedProfile = TryLockProfile();
            if (SelectedProfile == null)
                return;

            Result = DialogResult.Ok;
            Close();
        }

        void lvwProfiles_DoubleClick(object sender, EventArgs e)
        {
            if (!btnLoadWallet.Visible)
                return;

            SelectedProfile = TryLockProfile();
            if (SelectedProfile == null)
                return;

            Result = DialogResult.Ok;
            Close();
        }

        void btnEditProfile_Click(object sender, EventArgs e)
        {
            var profile = TryLockProfile();
            if (profile == null)
                return;

            // TryLockProfile released its probe lock, so the lock is taken again here and kept
            // while the settings dialog is open. The finally block releases it whether the dialog
            // is saved, cancelled or throws.
            if (Settings.CurrentProfile != null && profile.ProfilePath == Settings.CurrentProfile.ProfilePath)
                profile = Settings.CurrentProfile;
            else
                // Lock it, so it's not unlocked when the form closes
                profile = profile.Lock();

            try
            {
                var form = new ProfileSettingsForm(profile);
                if (form.ShowModal(this) != DialogResult.Ok)
                    return;

                profile.Save(null);
            }
            finally
            {
                if (profile != Settings.CurrentProfile)
                    profile.Unlock();
            }

            // Reached only after a save, so the list picks up a renamed profile.
            ReloadProfiles();
        }

        void btnSetDefaultProfile_Click(object sender, EventArgs e)
        {
            var profile = TryLockProfile();
            if (profile == null)
                return;

            if (Settings.CurrentProfile != null && profile.ProfilePath == Settings.CurrentProfile.ProfilePath)
                profile = Settings.CurrentProfile;
            else
                // Lock it, so it's not unlocked when the form closes
                profile = profile.Lock();
            
            try
            {
                // Each other profile flagged as default is locked and has the flag cleared before
                // the chosen one is marked; the chosen profile itself is skipped by comparing
                // paths.
                foreach (var existingProfile in Settings.Default.GetProfiles())
                {
                    if (!existingProfile.IsDefault || profile.ProfilePath == existingProfile.ProfilePath)
                        continue;

                    try
                    {
                        var existing = (Settings.CurrentProfile != null && existingProfile.ProfilePath == Settings.CurrentProfile.ProfilePath) ? Settings.CurrentProfile : existingProfile.Lock();
                        try
                        {
                            existing.IsDefault = false;
                        }
                        finally
                        {
                            if (existing != Settings.CurrentProfile)
                                existing.Unlock();
                        }
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.IO.IOException)
                    {
                        MessageBox.Show(this, "The current default profile could not be locked. Make sure that all other instances of the Pkt.world wallet are closed.", Title, MessageBoxButtons.OK, MessageBoxType.Error);
                        // Returning here leaves the chosen profile unmarked, though the outer
                        // finally still releases its lock; profiles cleared earlier in the loop
                        // keep IsDefault set to false.
                        return;
                    }
                }

                profile.IsDefault = true;
                profile.Save(null);
            }
            finally
            {
                if (profile != Settings.CurrentProfile)
                    profile.Unlock();
            }
        }

        void btnCreateProfile_Click(object sender, EventArgs e)
        {
            using (var form = new CreateWalletForm())
            {
                if (form.ShowModal(this) == DialogResult.Ok)
                {
                    ReloadProfiles();

                    // Select the newly created profile
                    if (form.Profile != null)
                    {
                        // The new profile is matched by its path rather than by object identity,
                        // since the list items were just rebuilt.
                        foreach (ListItem item in lvwProfiles.Items)
                        {
                            if (((WalletProfile)item.Tag).ProfilePath == form.Profile.ProfilePath)
                                lvwProfiles.SelectedValue = item;
                        }
                    }
                }
            }
        }

        async void btnDeleteProfile_Click(object sender, EventArgs e)
        {
            var profile = TryLockProfile();
            if (profile == null)
                return;

            if (Settings.CurrentProfile != null && profile.ProfilePath == Settings.CurrentProfile.ProfilePath)
            {
                MessageBox.Show(this, "You can not delete the currently loaded profile.", this.Title, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            if (MessageBox.Show(this, "The selected profile and the associated wallet database will be deleted. Please make sure you have backed up your seed words and passphrase in case you need to restore the wallet later. Are you sure you want to continue?", this.Title, MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) != DialogResult.Yes)
                return;

            // Files are moved one at a time, and the loop stops at the first file the platform
            // fails to move, leaving later files in place; the list is reloaded either way.
            foreach (var file in profile.GetFilesToDelete())
            {
                if (!await PlatformServices.Instance.MoveFileToTrash(file))
                    break;
            }

            ReloadProfiles();
        }
    }
}
