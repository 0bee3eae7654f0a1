/*
 * Starts Eto on the Gtk platform and runs its event loop with a new main form.
 */
using Eto.Forms;

namespace RalteTix.Gtk
{
	internal class Program
	{
		static void Main (string[] args)
		{
			new Application (Eto.Platforms.Gtk).Run (new MainForm ());
		}
	}
}
