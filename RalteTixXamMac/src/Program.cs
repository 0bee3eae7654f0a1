/*
 * Starts the macOS app: builds an Eto application for macOS, sets PktwalletPath only if pktwallet
 * exists at that path, installs the macOS platform services and runs the main form. Those services
 * move files to the Trash through NSFileManager.
 */
using Eto.Forms;
using Foundation;
using System.IO;

namespace RalteTix.XamMac
{
	internal class Program
	{
		static void Main (string[] args)
		{
			var app = new Application (Eto.Platforms.macOS);
			((Eto.Mac.Forms.ApplicationHandler) app.Handler).AllowClosingMainForm = true;
			if (File.Exists ("/usr/local/bin/pktwallet")) {
				RalteTix.PlatformServices.PktwalletPath = "/usr/local/bin/pktwallet";
			}
			// Set before MainForm is constructed, so code reading Instance during construction
			// gets these macOS services.
			RalteTix.PlatformServices.Instance = new PlatformServices ();
			app.Run (new MainForm ());
		}
	}

	public class PlatformServices : RalteTix.PlatformServices
	{
		public override bool CanMoveFileToTrash => true;

		public override async System.Threading.Tasks.Task<bool> MoveFileToTrash (string path)
		{
			// TrashItem's success flag becomes the result; the Trash location and error details it
			// returns are not passed on.
			if (!NSFileManager.DefaultManager.TrashItem (NSUrl.FromFilename (path), out NSUrl resultUrl, out NSError error)) {
				return false;
			}
			return true;
		}
	}
}
