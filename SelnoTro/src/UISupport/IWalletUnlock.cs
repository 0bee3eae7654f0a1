/*
 * Async-disposable handle from wallet unlocking; Renew reports its outcome as a boolean.
 */
using System.Threading.Tasks;

namespace SelnoTro.UISupport
{
    public interface IWalletUnlock : System.IAsyncDisposable
    {
        Task<bool> Renew();
    }
}
