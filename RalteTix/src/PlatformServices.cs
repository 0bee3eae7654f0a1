using SelnoTro;
using System;
using System.Threading.Tasks;
using Eto.Forms;

namespace RalteTix
{
    public class PlatformServices
    {
        /// <summary>
        /// Replaceable per platform; a subclass that overrides the trash members is assigned here
        /// before any dialog reads it.
        /// </summary>
        public static PlatformServices Instance { get; set; } = new PlatformServices();

        /// <summary>
        /// If true, the platform supports moving a file to the system trash / recycle bin
        /// </summary>
        public virtual bool CanMoveFileToTrash { get { return false; } }

        /// <summary>
        /// Moves a file to the system trash / recycle bin if supported. Returns false if not supported.
        /// </summary>
        public virtual async Task<bool> MoveFileToTrash(string path)
        {
            return false;
        }

        public static string PktwalletPath
        {
            get { return PktWalletBackend.ExecutablePath; }
            set { PktWalletBackend.ExecutablePath = value; }
        }

        /// <summary>
        /// Clears first so an empty or null text leaves the clipboard empty rather than holding
        /// earlier content.
        /// </summary>
        public static void SetClipboardText(string text)
        {
            Eto.Forms.Clipboard.Instance.Clear();
            if (!String.IsNullOrEmpty(text))
                Eto.Forms.Clipboard.Instance.Text = text;
        }
    }
}
