using System.Threading.Tasks;

namespace SelnoTro.UISupport
{
    public interface IUIContext
    {
        /// <summary>
        /// True when the app was launched at system startup rather than by the user.
        /// </summary>
        bool IsSystemStartup { get; }

        // Shows the "select profile" UI for the wallet
        Task<WalletProfile> SelectProfileToLoad();

        // Shows the wallet creation UI
        // Returns false if a wallet was not created
        // Returns true if the wallet was created successfully, and returns the wallet profile as well
        Task<System.Tuple<bool, WalletProfile>> CreateNewWallet();

        // Shows the error message
        Task ShowErrorMessage(string message);

        // Shows a progress indicator with the specified message
        Task<IProgressIndicator> ShowProgressIndicator(string message);

        // Shows a yes-no dialog box
        Task<bool> ShowConfirmMessage(string message);

        // Shows the wallet unlocking UI
        Task<IWalletUnlock> UnlockWallet(IWalletBackend wallet);
    }
}
