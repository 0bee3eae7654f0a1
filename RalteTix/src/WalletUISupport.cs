/*
 * Implements the wallet's UI callbacks with Eto.Forms, using one parent window that is passed in
 * at construction. Creating a wallet, choosing a profile and unlocking each await a modal dialog
 * and turn any result other than Ok into false or null. Progress is shown either as a modal
 * ProgressDialog or, on Mac, by disabling the parent window and adding the text to its title. Both
 * kinds are closed through DisposeAsync. A successful unlock returns an object that keeps the
 * unlock form for Renew and locks the wallet again when it is disposed.
 */
using Eto.Drawing;
using Eto.Forms;
using SelnoTro;
using SelnoTro.UISupport;
using System;
using System.Threading.Tasks;

namespace RalteTix
{
    /// <summary>
    /// UI Support class for wallet functionality
    /// </summary>
    class WalletUISupport : IUIContext
    {
        /// <summary>
        /// Owner of every dialog and message box shown here; its Title is the message box caption
        /// and is changed by the Mac progress indicator.
        /// </summary>
        Window parentForm;

        /// <summary>
        /// Are we starting up or shutting down at the moment?
        /// </summary>
        /// <value><c>true</c> if we are starting up or shutting down at the moment; otherwise, <c>false</c>.</value>
        public bool IsSystemStartup => false;

        public WalletUISupport(Window parentForm)
        {
            this.parentForm = parentForm;
        }

        /// <summary>
        /// Gives (false, null) when the dialog is not confirmed; the profile is read from the form
        /// before the using declaration disposes it.
        /// </summary>
        public async Task<Tuple<bool, WalletProfile>> CreateNewWallet()
        {
            using var form = new CreateWalletForm();
            var retval = await form.ShowModalAsync(parentForm);

            if (retval != DialogResult.Ok)
            {
                return Tuple.Create(false, (WalletProfile)null);
            }

            return Tuple.Create(true, form.Profile);
        }

        public async Task<WalletProfile> SelectProfileToLoad()
        {
            using var managerform = new ProfileManagerForm();
            // SelectedProfile is read before the using declaration disposes the form, so it must
            // not depend on anything that disposal tears down.
            var retval = await managerform.ShowModalAsync(parentForm);

            if (retval != DialogResult.Ok)
            {
                return null;
            }

            return managerform.SelectedProfile;
        }

        /// <summary>
        /// MessageBox.Show blocks, so the returned task is already complete; any result other than
        /// Yes counts as false.
        /// </summary>
        public async Task<bool> ShowConfirmMessage(string message) =>
            MessageBox.Show(parentForm, message, parentForm.Title, MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes;

        public async Task ShowErrorMessage(string message) =>
            MessageBox.Show(parentForm, message, parentForm.Title, MessageBoxButtons.OK, MessageBoxType.Error);

        private class ProgressIndicator : IProgressIndicator, IAsyncDisposable
        {
            /// <summary>
            /// Assigned only in ShowModal; every member below dereferences it, so none may be used
            /// before the dialog has loaded.
            /// </summary>
            ProgressDialog form;

            /// <summary>
            /// Completed once ShowModal returns; asynchronous continuations stop DisposeAsync from
            /// resuming inline inside ShowModal on the UI thread.
            /// </summary>
            TaskCompletionSource<bool> formModalTaskCompletion =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Indicates whether the operation can be canceled.
            /// </summary>
            public bool Cancelable
            {
                get { return form.Cancelable; }
                set { form.Cancelable = value; }
            }

            /// <summary>
            /// Text to display.
            /// </summary>
            public string Text
            {
                get { return form.Description; }
                set { form.Description = value; }
            }

            /// <summary>
            /// If cancellation is requested <see cref="CancellationToken.IsCancellationRequested" /> will be <see langword="true" />
            /// </summary>
            public System.Threading.CancellationToken CancellationToken => form.CancellationToken;

            /// <summary>
            /// Closing ends the blocking ShowModal call, and awaiting the completion source waits
            /// until ShowModal has disposed the form and returned.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                if (!form.IsDisposed)
                {
                    form.Close();
                }

                await formModalTaskCompletion.Task;
            }

            /// <summary>
            /// Blocks until the dialog closes; cb runs on LoadComplete, which is how the indicator
            /// reaches the caller while the dialog is still open.
            /// </summary>
            public void ShowModal(Window parentForm, string message, Action cb)
            {
                form = new ProgressDialog
                {
                    Description = message,
                    DisplayMode = DialogDisplayMode.Attached
                };
                // Runs when the dialog has loaded, so by then form is already assigned for the
                // caller.
                form.LoadComplete += (_1, _2) => cb();
                form.ShowModal(parentForm);
                form.Dispose();

                formModalTaskCompletion.SetResult(true);
            }
        }

        private class MacProgressIndicator : IProgressIndicator, IAsyncDisposable
        {
            Window parentForm;

            string message;
            string originalTitle;

            /// <summary>
            /// Indicates whether the operation can be canceled.
            /// </summary>
            public bool Cancelable { get; set; }

            /// <summary>
            /// Text to display.
            /// </summary>
            public string Text
            {
                get => message;
                set
                {
                    message = value;
                    // With an original title of "Wallet" and the message "Syncing", the title
                    // becomes "Wallet - Syncing".
                    parentForm.Title = originalTitle + " - " + message;
                }
            }

            /// <summary>
            /// If cancellation is requested <see cref="CancellationToken.IsCancellationRequested" /> will be <see langword="true" />
            /// </summary>
            public System.Threading.CancellationToken CancellationToken =>
                System.Threading.CancellationToken.None;

            public MacProgressIndicator(Window parentForm, string message)
            {
                this.parentForm = parentForm;
                // Captured before Text is first set, because setting Text rewrites the title.
                originalTitle = parentForm.Title;

                // A null or empty message shows "busy".
                Text = string.IsNullOrEmpty(message) ? "busy" : message;
                parentForm.Enabled = false;
            }

            public async ValueTask DisposeAsync()
            {
                // parentForm is cleared at the end, so a second DisposeAsync does nothing.
                if (parentForm == null)
                {
                    return;
                }

                parentForm.Title = originalTitle;
                parentForm.Enabled = true;
                parentForm = null;
            }
        }

        /// <summary>
        /// On Mac the indicator is ready at once. Otherwise ShowModal is queued with AsyncInvoke,
        /// this method returns right away, and the task completes only after the dialog has loaded.
        /// </summary>
        public Task<IProgressIndicator> ShowProgressIndicator(string message)
        {
            if (Eto.Platform.Instance.IsMac)
            {
                return Task.FromResult<IProgressIndicator>(new MacProgressIndicator(parentForm, message));
            }

            TaskCompletionSource<IProgressIndicator> tcs =
                new TaskCompletionSource<IProgressIndicator>(TaskCreationOptions.RunContinuationsAsynchronously);

            var pi = new ProgressIndicator();

            Application.Instance.AsyncInvoke(() =>
                pi.ShowModal(parentForm, message, () => tcs.SetResult(pi)));

            return tcs.Task;
        }

        public async Task<IWalletUnlock> UnlockWallet(IWalletBackend wallet)
        {
            // The form is not disposed here when unlocking succeeds, because WalletUnlock keeps it
            // for Renew; it is disposed in WalletUnlock.DisposeAsync, or here when unlocking is
            // cancelled.
            var unlockform = new UnlockWalletForm(wallet);
            var retval = await unlockform.ShowModalAsync(parentForm);

            if (retval != DialogResult.Ok)
            {
                unlockform.Dispose();
                return null;
            }

            return new WalletUnlock
            {
                wallet = wallet,
                form = unlockform
            };
        }

        private class WalletUnlock : IWalletUnlock, IAsyncDisposable
        {
            public IWalletBackend wallet;
            public UnlockWalletForm form;

            public async ValueTask DisposeAsync()
            {
                // The form is disposed first and then the wallet is locked again.
                form.Dispose();
                await wallet.Lock();
            }

            /// <summary>
            /// Reuses the kept unlock form, which is why UnlockWallet does not dispose it on
            /// success.
            /// </summary>
            public Task<bool> Renew() => form.Unlock();
        }
    }
}
