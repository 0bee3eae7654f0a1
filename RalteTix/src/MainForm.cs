/*
 * Builds and drives the main wallet window. The constructor loads the XAML layout and builds menus
 * that differ by platform, and OnLoad defers opening the wallet backend, with menus and tabs
 * disabled until that succeeds. Once the wallet is open, UI timers take over: one polls sync
 * status and reloads address balances when the backend reports a new balance version, one checks
 * hourly for an application update, and, when mining is supported, one shows miner rates in the
 * status bar. Menu handlers call the backend and report failures in message boxes or on standard
 * error, often refreshing balances afterwards. The grids' Enabled flags double as guards against
 * overlapping refreshes, and an exclusive lock file keeps miner auto-start to one process.
 */
using Eto.Drawing;
using Eto.Forms;
using Eto.Serialization.Xaml;
using SelnoTro;
using SelnoTro.Miner;
using SelnoTro.UISupport;
using SelnoTro.WalletBackend;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalteTix
{
	public class MainForm : Form
	{
		/// <summary>
		/// Backend of the opened wallet; null until InitializeWallet gets one back from
		/// TryOpenWallet, so handlers that reach it assume the wallet opened.
		/// </summary>
		SelnoTro.IWalletBackend walletd;
		/// <summary>
		/// Set while timer2_Tick awaits a balance reload, so a later tick cannot start a second one
		/// over it.
		/// </summary>
		bool updatingBalance;
		/// <summary>
		/// Last balance version that timer2_Tick reloaded for; a new nonzero value from the sync
		/// status triggers the next reload.
		/// </summary>
		long lastBalanceVersion;
		/// <summary>
		/// Set when the update check asks for a notification; OnWindowStateChanged uses it to show
		/// the notice once the window is restored.
		/// </summary>
		bool appUpdatePending;
		/// <summary>
		/// Set as soon as the update notice is shown, so it appears at most once per run even if
		/// declined.
		/// </summary>
		bool appUpdateNotified;
		private readonly UITasks uiSupport = new UITasks();
		/// <summary>
		/// Stays null when PoolMiner reports no supported modes, and then no miner menu or miner
		/// timer is created.
		/// </summary>
		PoolMiner miner;
		/// <summary>
		/// Exclusive handle on the auto-start lock file, held while this process has claimed
		/// mining; disposing it releases the claim.
		/// </summary>
		FileStream minerAutoStartLock;
		/// <summary>
		/// Miner counter values seen at the last read; timer1_Tick subtracts them from the live
		/// counters to get per-interval deltas.
		/// </summary>
		uint lastAnnMined;
		uint lastAnnAccepted;
		uint lastAnnRejected;
		uint lastAnnDropped;
		/// <summary>
		/// Upload-rate suffix for the mining status text, recomputed every tenth tick and cleared
		/// when the miner stops.
		/// </summary>
		string miningUploadStats;
		/// <summary>
		/// Counts miner ticks since the upload rates were last recomputed.
		/// </summary>
		int miningStatsCounter;

		/// <summary>
		/// These controls are assigned by XamlReader.Load in the constructor from the matching XAML
		/// layout.
		/// </summary>
		TabControl tabControl1;
		TabPage tabBalance;
		TabPage tabTransactions;
		GridView lvwAddresses;
		GridView lvwTransactions;
		Label tslBalance;
		Label tslUnconfirmed;
		Label tslSyncStatus;
		Label tslMining;
		/// <summary>
		/// Miner status timer, every 2 seconds; created only when a miner exists.
		/// </summary>
		UITimer timer1;
		/// <summary>
		/// Sync status and balance poll timer, every 2.5 seconds.
		/// </summary>
		UITimer timer2;
		/// <summary>
		/// Update check timer, every 3600 seconds.
		/// </summary>
		UITimer timer3;
		MenuBar menuStrip1;
		/// <summary>
		/// Shown only while the update check reports a newer version.
		/// </summary>
		Panel tsmOpenUpdateSite;
		ButtonMenuItem startStopMinerToolStripMenuItem;

		internal static readonly Icon ApplicationIcon = Icon.FromResource("RalteTix.icon.ico", typeof(MainForm));

		/// <summary>
		/// Row model for the transactions grid; every value is already formatted as display text.
		/// </summary>
		private class TransactionGridItem
		{
			public string Date { get; set; }
			public string Address { get; set; }
			public string Type { get; set; }
			public string Amount { get; set; }
			public string TransactionID { get; set; }
		}

		/// <summary>
		/// Row model for the address grid; Address is the key UpdateBalance uses to find and update
		/// an existing row in place.
		/// </summary>
		private class AddressGridItem
		{
			public string Address { get; set;}
			public string Label { get; set;}
			public string Balance { get; set;}
			public string UnspentOutputs { get; set;}
		}

		/// <summary>
		/// Stores the path in a static property, so it applies to every backend instance rather
		/// than to this form.
		/// </summary>
		public static void SetPktwalletExecutable(string path)
		{
			PktWalletBackend.ExecutablePath = path;
		}

		/// <summary>
		/// Unpacks the opener's result: the first item, when present, is appended to the window
		/// title and the second is the backend. A null result yields null, which makes
		/// InitializeWallet close the form.
		/// </summary>
		async Task<IWalletBackend> TryOpenWallet()
		{
			var result = await UITasks.TryOpenWallet(new WalletUISupport(this));
			if (result == null) return null;
			if (result.Item1 != null)
				Title += " - " + result.Item1;
			return result.Item2;
		}

		public MainForm()
		{
			// Must run first, because the rest of the constructor uses controls such as tslMining
			// that the XAML loader assigns.
			XamlReader.Load(this);

			if (PoolMiner.GetSupportedModes().Length != 0)
				miner = new PoolMiner();

			Menu = menuStrip1 = new MenuBar();
			
			ButtonMenuItem fileMenuItem;

			// Install the application menu items first.
			int menuItemOrder = 0;
			// On macOS the File menu comes from the system items and the new submenus are ordered
			// after Edit; elsewhere an Exit item with Alt+F4 is added and the application menu
			// serves as File.
			if (Platform.IsMac)
			{
				Menu.IncludeSystemItems = MenuBarSystemItems.Common;
				fileMenuItem = Menu.Items.GetSubmenu("File", 0);
				menuItemOrder = Menu.Items.GetSubmenu("Edit", 0).Order + 1;
			}
			else
			{
				Menu.IncludeSystemItems = MenuBarSystemItems.None;
				Menu.QuitItem = new ButtonMenuItem(exitToolStripMenuItem_Click)
				{
					Text = "E&xit",
				};
				Menu.QuitItem.Shortcut = Keys.Alt | Keys.F4;
				fileMenuItem = Menu.ApplicationMenu;
			}

			fileMenuItem.Items.AddRange(new[]
			{
				new ButtonMenuItem(openProfileManagerToolStripMenuItem_Click) { Text = "Open &profile manager" },
			});

			Menu.Items.Add(new SubMenuItem(new MenuItem[]
			{
				new ButtonMenuItem(sendCoinsToolStripMenuItem_Click) { Text = "&Send coins" },
				new ButtonMenuItem(setNsVoteToolStripMenuItem_Click) { Text = "&Set NS vote" },
				new ButtonMenuItem(refreshToolStripMenuItem_Click) { Text = "&Refresh" },
				new ButtonMenuItem(getWalletSeedWordsToolStripMenuItem_Click) { Text = "Get wallet seed &words" },
				new ButtonMenuItem(copyWalletDebugStatusToolStripMenuItem_Click) { Text = "Copy wallet &debug status" },
			})
			{ Text = "&Wallet", Order = menuItemOrder++ });

			Menu.Items.Add(new SubMenuItem(new MenuItem[]
			{
				new ButtonMenuItem(getNewAddressToolStripMenuItem_Click) { Text = "&Generate new address" },
				new ButtonMenuItem(generateLegacyAddressToolStripMenuItem_Click) { Text = "Generate &legacy address" },
				new ButtonMenuItem(importPrivateKeyToolStripMenuItem_Click) { Text = "&Import private key" },
				new ButtonMenuItem(importKeysFromElectrumToolStripMenuItem_Click) { Text = "&Import keys from Electrum" },
				new ButtonMenuItem(importAddressesFromSeedToolStripMenuItem_Click) { Text = "&Import addresses from seed" },
			})
			{ Text = "&Addresses", Order = menuItemOrder++ });

			Menu.Items.Add(new SubMenuItem(new MenuItem[]
			{
				new ButtonMenuItem(resyncToolStripMenuItem_Click) { Text = "&Resync" },
				new ButtonMenuItem(resyncFromSpecificBlockToolStripMenuItem_Click) { Text = "Resync from specific block" },
				new ButtonMenuItem(dropDatabaseAndResyncToolStripMenuItem_Click) { Text = "Drop database and resync" },
				new ButtonMenuItem(dropDatabaseAndResyncFromGenesisToolStripMenuItem_Click) { Text = "Drop database and &resync from genesis" },
				new ButtonMenuItem(compactWalletDatabaseToolStripMenuItem_Click) { Text = "&Compact wallet database" },
			})
			{ Text = "&Maintenance", Order = menuItemOrder++ });
			// The miner menu exists only with a miner; without one the mining status label is
			// hidden instead.
			if (miner != null)
			{
				Menu.Items.Add(new SubMenuItem(new MenuItem[]
				{
					startStopMinerToolStripMenuItem = new ButtonMenuItem(startStopMinerToolStripMenuItem_Click) { Text = "&Start" },
					new ButtonMenuItem(minerSettingsToolStripMenuItem_Click) { Text = "Settings" },
				})
				{ Text = "&Miner", Order = menuItemOrder++ });
			}
			else
				tslMining.Visible = false;

			Menu.HelpItems.Add(new ButtonMenuItem((_, _) => OpenURL("https://www.pkt.world/wallet")) { Text = "Official &website" });

			// Appends three version components, for example " 1.4.2", to the title.
			Title += $" {GetType().Assembly.GetName().Version.ToString(3)}";
			Icon = ApplicationIcon;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Deferred so the window finishes loading and shows before the wallet opener's dialogs
			// run.
			Application.Instance.AsyncInvoke(InitializeWallet);
		}

		/// <summary>
		/// Runs once after load. Menus and tabs stay disabled until a backend is obtained; if none
		/// is returned the form closes. Afterwards it refreshes the visible tab, starts the timers
		/// and fires each tick once at once so status and the update check do not wait a full
		/// interval.
		/// </summary>
		private async void InitializeWallet()
		{
			foreach (var item in menuStrip1.Items)
			{
				if (item is not SeparatorMenuItem)
					item.Enabled = false;
			}
			tabControl1.Enabled = false;
			walletd = await TryOpenWallet();
			if (walletd == null)
			{
				Close();
				return;
			}
			tabControl1.Enabled = true;
			foreach (var item in menuStrip1.Items)
			{
				if (item is not SeparatorMenuItem)
					item.Enabled = true;
			}
			refreshToolStripMenuItem_Click(this, null);
			// Evaluates Settings.Default once before the timers and miner code read it.
			_ = Settings.Default;
			timer2 = new UITimer(timer2_Tick) { Interval = 2.5 };
			timer2.Start();
			timer2_Tick(this, null);
			timer3 = new UITimer(timer3_Tick) { Interval = 3600 };
			timer3.Start();
			timer3_Tick(this, null);
			if (miner != null)
			{
				// Auto-start only schedules a delayed, lock-guarded start; see TryMinerAutoStart.
				if (Settings.Default.MiningAutoStart)
					TryMinerAutoStart();
				timer1 = new UITimer(timer1_Tick) { Interval = 2 };
				timer1.Start();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Null-conditional because the timers are created only after the wallet opens, and
			// timer1 only with a miner.
			if (disposing) timer1?.Dispose();
			if (disposing) timer2?.Dispose();
			if (disposing) timer3?.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Stops mining when the window closes, so the miner does not keep running without its
			// status UI.
			miner?.Stop();
			base.OnClosed(e);
		}

		/// <summary>
		/// Logs the full exception to standard error and shows only its message, for example
		/// "Failed to start resync: timeout." in an error box.
		/// </summary>
		private void ShowError(string message, Exception ex)
		{
			Console.Error.WriteLine(ex);
			MessageBox.Show(this, message + ": " + ex.Message + ".", base.Title, MessageBoxButtons.OK, MessageBoxType.Error);
		}

		private async void resyncToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// The false/true argument is false in the plain resync items and true in the
				// drop-database items; null leaves the start height to the backend.
				await walletd.BeginResync(false, null);
			}
			catch (Exception ex)
			{
				ShowError("Failed to start resync", ex);
			}
		}

		private async void resyncFromSpecificBlockToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var form = new TextPromptDialog
			{
				ShowCancelButton = true,
				AcceptButtonText = "Resync",
				InstructionLabelText = "Enter block height to start resync",
				InputLabelText = "Block height",
				Title = "Resync from specific block",
				ConfirmValue = async (form, value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _)
			};
			// A null or empty result means the dialog was cancelled.
			if (string.IsNullOrEmpty(form.ShowModal(this)))
				return;
			try
			{
				await walletd.BeginResync(false, int.Parse(form.Value));
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Failed to start resync: " + ex.Message + ".", Title, MessageBoxButtons.OK, MessageBoxType.Error);
			}
		}

		private async void getNewAddressToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// The new address goes straight to the clipboard; the balance reload afterwards
				// adds it to the address grid, and it runs even when the request failed.
				PlatformServices.SetClipboardText(await walletd.GetNewAddress(false));
			}
			catch (Exception ex)
			{
				ShowError("Failed to get new address", ex);
			}
			await UpdateBalance();
		}

		private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Switching to the transactions tab loads its rows; the balance tab is kept current by
			// timer2_Tick.
			if (tabControl1.SelectedPage == tabTransactions)
				refreshToolStripMenuItem_Click(sender, e);
		}

		/// <summary>
		/// Refreshes only the visible tab. The grid's Enabled flag serves as an in-progress guard:
		/// a second call while the grid is disabled returns at once, and the flag is restored on
		/// both success and failure.
		/// </summary>
		public async void refreshToolStripMenuItem_Click(object sender, EventArgs e)
		{
			UpdateNetworkInfo();
			if (tabControl1.SelectedPage == tabTransactions)
			{
				if (!lvwTransactions.Enabled)
					return;
				lvwTransactions.Enabled = false;
				// Only the 50 most recent transactions are shown. A backend error is logged and
				// leaves the previous rows on screen.
				IEnumerable<SelnoTro.Transaction> tx;
				try
				{
					tx = await walletd.GetTransactions(0, 50);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex);
					lvwTransactions.Enabled = true;
					return;
				}
				var transactions = new List<TransactionGridItem>();
				foreach (var x in tx)
				{
					string date;
					// Date precedence: a confirmed transaction shows its block time in local time,
					// otherwise "Abandoned" or "Unconfirmed".
					if (x.Confirmed)
						date = x.BlockTime.ToLocalTime().ToString();
					else if (x.Abandoned)
						date = "Abandoned";
					else
						date = "Unconfirmed";
					var address = x.Address;
					string type;
					// Type precedence is mined, then sent, then received, so a transaction with
					// several flags shows only the first that matches.
					if (x.Generated)
						type = "Mined";
					else if (x.Sent)
						type = "Sent";
					else if (x.Received)
						type = "Received";
					else
						type = "Unknown";
					transactions.Add(new TransactionGridItem
					{
						Date = date,
						Address = Settings.Default.GetWalletAddressLabel(address) ?? address,
						Type = type,
						Amount = PktWalletUtil.FormatPktAmount(x.Amount),
						TransactionID = x.TransactionID,
					});
				}
				lvwTransactions.DataStore = transactions;
				lvwTransactions.Enabled = true;
			}
			else if (tabControl1.SelectedPage == tabBalance)
			{
				if (!lvwAddresses.Enabled)
					return;
				lvwAddresses.Enabled = false;
				try
				{
					await UpdateBalance();
				}
				finally
				{
					lvwAddresses.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Reloads per-address balances into the grid and the totals into the status bar. On a
		/// backend error it logs and returns, leaving the previous figures shown.
		/// </summary>
		async Task UpdateBalance(bool userInitiated = true)
		{
			AddressBalance[] balanceData;
			try
			{
				balanceData = await walletd.GetAddressBalances(0);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				return;
			}

			// The existing collection is reused so rows are updated in place; rows are matched by
			// address, new addresses are appended, and rows for addresses missing from the new
			// data are kept.
			var balances = lvwAddresses.DataStore as ObservableCollection<AddressGridItem>;
			if (balances == null)
				lvwAddresses.DataStore = balances = new();

			decimal totalSpendableBalance = 0,
				totalBalance = 0,
				totalUnconfirmed = 0;
			for (int i = 0; i < balanceData.Length; i++)
			{
				var data = balanceData[i];
				string address = data.Address;
				var gridItem = balances.FirstOrDefault(x => x.Address == address);
				if (gridItem == null)
				{
					gridItem = new AddressGridItem();
					gridItem.Address = address;
					balances.Add(gridItem);
				}
				gridItem.Label = Settings.Default.GetWalletAddressLabel(address) ?? address;
				gridItem.Balance = PktWalletUtil.FormatPktAmount(data.Total);
				gridItem.UnspentOutputs = data.OutputCount.ToString();

				totalSpendableBalance += data.Spendable;
				totalBalance += data.Total;
				totalUnconfirmed += data.Unconfirmed;
			}
			tslBalance.Text = string.Format("Balance: {0}", PktWalletUtil.FormatPktAmount(totalSpendableBalance));
			// Pending is total minus spendable; a total of 10 with 7 spendable shows "Pending: 3"
			// in the amount formatting.
			tslUnconfirmed.Text = string.Format("Pending: {0}", PktWalletUtil.FormatPktAmount(totalBalance - totalSpendableBalance));
			// The row objects are updated in place, so the grid is told to redraw every row.
			lvwAddresses.ReloadData(new Range<int>(0, balances.Count - 1));
		}

		/// <summary>
		/// Copies the selected addresses, joined by spaces, to the clipboard.
		/// </summary>
		private void lvwAddresses_DoubleClick(object sender, EventArgs e)
		{
			var selectedAddresses = new List<string>();
			foreach (AddressGridItem x in lvwAddresses.SelectedItems)
			{
				selectedAddresses.Add(x.Address);
			}
			try
			{
				PlatformServices.SetClipboardText(String.Join(" ", selectedAddresses));
			}
			catch (Exception ex)
			{
				ShowError("Failed to copy to clipboard", ex);
			}
		}

		private void tsmAddressCopy_Click(object sender, EventArgs e)
		{
			var selectedAddresses = new List<string>();
			foreach (AddressGridItem x in lvwAddresses.SelectedItems)
			{
				selectedAddresses.Add(x.Address);
			}
			try
			{
				PlatformServices.SetClipboardText(string.Join(" ", selectedAddresses));
			}
			catch (Exception ex)
			{
				ShowError("Failed to copy to clipboard", ex);
			}
		}

		/// <summary>
		/// All browser launches go through here so that a failure becomes an error box instead of
		/// an unhandled exception.
		/// </summary>
		private void OpenURL(string url)
		{
			try
			{
				Application.Instance.Open(url);
			}
			catch (Exception ex)
			{
				ShowError("Failed to open address", ex);
			}
		}

		private void tsmAddressOpenInExplorer_Click(object sender, EventArgs e)
		{
			foreach (AddressGridItem x in lvwAddresses.SelectedItems)
			{
				// One explorer page is opened for each selected address, with the address escaped
				// for the URL.
				OpenURL("https://www.pkt.world/explorer/address/" + Uri.EscapeDataString(x.Address));
			}
		}

		async void MainForm_FormClosed(object sender, EventArgs e)
		{
			if (walletd != null)
				await Task.Run(walletd.Dispose);
			// On macOS closing the main window is followed by an explicit quit of the application.
			if (Platform.IsMac)
				Application.Instance.Quit();
		}

		/// <summary>
		/// Reads addresses from the grid, so it returns an empty array before the first balance
		/// load.
		/// </summary>
		string[] GetWalletAddresses()
		{
			var addresses = (lvwAddresses.DataStore as ObservableCollection<AddressGridItem>);
			string[] walletAddresses = new string[addresses?.Count ?? 0];
			for (int i = 0; i < walletAddresses.Length; i++)
			{
				walletAddresses[i] = addresses[i].Address;
			}
			return walletAddresses;
		}

		private void sendCoinsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Both forms get every wallet address plus the current selection.
			var selectedAddresses = lvwAddresses.SelectedItems.OfType<AddressGridItem>().Select(x => x.Address).ToArray();
			var form = new SendCoinsForm(walletd, GetWalletAddresses(), selectedAddresses);
			form.ShowModal(this);
		}

		private void setNsVoteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var selectedAddresses = lvwAddresses.SelectedItems.OfType<AddressGridItem>().Select(x => x.Address).ToArray();
			var form = new VoteForm(walletd, GetWalletAddresses(), selectedAddresses);
			form.ShowModal(this);
		}

		private async void foldCoinsToolStripMenuItem_Click(object sender, EventArgs e) {
			List<string> selectedAddresses = new();
			foreach (AddressGridItem x in lvwAddresses.SelectedItems)
				selectedAddresses.Add(x.Address);

			// Folds coins for the selected addresses, then refreshes the visible tab.
			await UITasks.FoldCoins(new WalletUISupport(this), walletd, selectedAddresses);
			refreshToolStripMenuItem_Click(sender, e);
		}

		private void showQRCodeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var selectedAddresses = lvwAddresses.SelectedItems.OfType<AddressGridItem>().Select(x => x.Address).ToArray();
			// Only the first selected address gets a QR code; with no selection nothing is shown.
			if (selectedAddresses.Length < 1)
				return;
			new QRCodeOutputForm
			{
				Address = selectedAddresses[0]
			}.ShowModal(this);
		}

		private void importPrivateKeyToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var form = new TextPromptDialog
			{
				ShowCancelButton = true,
				AcceptButtonText = "Import private key",
				InputLabelText = "Private key",
				InstructionLabelText = "Enter the private key for the address you want to add.",
				Title = "Import private key",
				ConfirmValue = async (form, value) => await UITasks.ImportPrivateKey(new WalletUISupport(form), walletd, value),
			};
			if (form.ShowModal(this) != null)
				UpdateBalance();
		}

		/// <summary>
		/// Shows the sync status text and returns the backend's balance version for timer2_Tick to
		/// compare.
		/// </summary>
		private async Task<long> UpdateNetworkInfo()
		{
			var syncStatus = await uiSupport.GetSyncStatus(walletd);
			tslSyncStatus.Text = syncStatus.Item2;
			return syncStatus.Item1;
		}

		/// <summary>
		/// Runs every 2.5 seconds. Balances reload only when the version is nonzero and has
		/// changed. While a reload is running or a manual refresh has disabled the address grid it
		/// returns before recording the version, so the next tick tries again.
		/// </summary>
		private async void timer2_Tick(object sender, EventArgs e)
		{
			if (walletd == null)
				return;
			long balanceVersion = await UpdateNetworkInfo();
			if (balanceVersion != 0 && lastBalanceVersion != balanceVersion)
			{
				if (updatingBalance || !lvwAddresses.Enabled)
					return;
				lastBalanceVersion = balanceVersion;
				updatingBalance = true;
				try
				{
					await UpdateBalance(false);
				}
				catch (Exception)
				{
				}
				finally
				{
					updatingBalance = false;
				}
			}
		}

		private void setLabelToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Only the first selected address is relabelled; with no selection nothing happens.
			var item = lvwAddresses.SelectedItems.FirstOrDefault() as AddressGridItem;
			if (item == null)
				return;
			string address = item.Address;
			var form = new TextPromptDialog
			{
				AcceptButtonText = "Set label",
				InstructionLabelText = "Change label for address " + address,
				InputLabelText = "Label",
				Title = "Set label address",
				Value = Settings.Default.GetWalletAddressLabel(address) ?? string.Empty,
			};
			// A null result means cancel; otherwise the label is saved and the grid reloaded so it
			// shows.
			if (form.ShowModal(this) == null)
				return;
			Settings.Default.SetWalletAddressLabel(address, form.Value);
			Settings.Default.Save();
			UpdateBalance();
		}

		private void viewTransactionInExplorerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (TransactionGridItem x in lvwTransactions.SelectedItems)
			{
				OpenURL("https://www.pkt.world/explorer/tx/" + Uri.EscapeDataString(x.TransactionID));
			}
		}

		private void copyTransactionIDToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var selectedTransactionIDs = new List<string>();
			foreach (TransactionGridItem x in lvwTransactions.SelectedItems)
			{
				selectedTransactionIDs.Add(x.TransactionID);
			}
			PlatformServices.SetClipboardText(string.Join(" ", selectedTransactionIDs));
		}

		private async void getWalletSeedWordsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			string seed;
			try
			{
				seed = await walletd.GetWalletSeed();
			}
			catch (Exception ex)
			{
				ShowError("Failed to get wallet seed", ex);
				return;
			}
			// The seed is shown in the prompt's input field so it can be read or copied; there is
			// no cancel button.
			new TextPromptDialog
			{
				Title = "Wallet seed words",
				InputLabelText = "Seed words",
				InstructionLabelText = "Keep your seed words safe. Combined with your wallet passphrase these can be used to restore and gain access to your wallet and all your funds.",
				AcceptButtonText = "Close",
				ShowCancelButton = false,
				Value = seed
			}.ShowModal(this);
		}

		/// <summary>
		/// Runs hourly. Sends the current version, UI toolkit, platform id and OS platform as query
		/// parameters. The JSON reply must contain update, version and notify; a missing property,
		/// a network error or bad JSON is only logged to standard error.
		/// </summary>
		private async void timer3_Tick(object sender, EventArgs e)
		{
			var currentVersion = GetType().Assembly.GetName().Version;
			try
			{
				var request = WebRequest.CreateHttp("https://www.pkt.world/wallet/update.json?v=" + Uri.EscapeDataString(
					currentVersion.ToString()) + "&f=etoforms&p=" + Uri.EscapeDataString(
						Application.Instance.Platform.ID) + "&o=" + Uri.EscapeDataString(
							Environment.OSVersion.Platform.ToString()));
				using var response = await request.GetResponseAsync();
				using var outputStream = response.GetResponseStream();
				var data = (await JsonDocument.ParseAsync(outputStream)).RootElement;
				// The update link shows only when the server reports an update and its version
				// parses and exceeds this build's, for example 1.5.0 against 1.4.2.
				if (data.GetProperty("update").GetBoolean() && Version.TryParse(data.GetProperty("version").GetString(), out var version) && version > currentVersion)
				{
					tsmOpenUpdateSite.Visible = true;
					if (data.GetProperty("notify").GetBoolean())
					{
						appUpdatePending = true;
						// The notice is shown now only if the window is visible, not minimized and
						// can take focus; otherwise appUpdatePending lets OnWindowStateChanged
						// show it later.
						if (!appUpdateNotified && Visible && WindowState != WindowState.Minimized && CanFocus)
							ShowUpdateNotification();
					}
				}
				else
					tsmOpenUpdateSite.Visible = false;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Exports keys only after a warning and a successful unlock. Keys for every selected
		/// address are collected first, and the wallet is locked again in all cases before anything
		/// reaches the clipboard. With no selection it returns silently after unlocking.
		/// </summary>
		private async void copyPrivateKeyForAddressToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(this, "The private key gives full control over the funds sent to this address and should therefore never be shared with anyone else. You should only use this function to copy the address to another wallet that you own! Ae you sure you want to continue?", Title + " - Export private key", MessageBoxButtons.YesNo, MessageBoxType.Warning) != DialogResult.Yes)
				return;
			var unlockDialog = new UnlockWalletForm(walletd);
			if (unlockDialog.ShowModal(this) != DialogResult.Ok)
				return;
			List<string> keys = new();
			try
			{
				foreach (AddressGridItem addr in lvwAddresses.SelectedItems)
				{
					keys.Add(await walletd.GetPrivateKey(addr.Address));
				}
			}
			catch (Exception ex)
			{
				ShowError("Failed to retrieve private key", ex);
				return;
			}
			finally
			{
				await walletd.Lock();
			}
			if (keys.Count == 0)
				return;
			try
			{
				PlatformServices.SetClipboardText(string.Join(Environment.NewLine, keys.ToArray()));
			}
			catch (Exception ex)
			{
				ShowError("Failed to copy to clipboard", ex);
				return;
			}
			MessageBox.Show(this, "The private key has been copied to the clipboard. Paste it as needed and make sure to clear the clipboard by copying something else afterwards.", Title, MessageBoxButtons.OK, MessageBoxType.Information);
		}

		private async void openProfileManagerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// When a wallet is open a default profile is created from it before the profile
			// manager opens; loading a wallet from the manager is disabled here.
			if (walletd != null)
				await UITasks.CreateDefaultProfile(walletd);
			var profileManager = new ProfileManagerForm
			{
				CanLoadWallet = false
			};
			profileManager.ShowModal();
		}

		private async void copyWalletDebugStatusToolStripMenuItem_Click(object sender, EventArgs e)
		{
			string debugInfo;
			try
			{
				debugInfo = await walletd.GetDebugInfo();
				PlatformServices.SetClipboardText(debugInfo);
			}
			catch (Exception ex)
			{
				ShowError("Failed to copy text", ex);
				return;
			}
			// The debug text is also shown in the message box after being copied.
			MessageBox.Show(this, "The current wallet status has been copied to the clipboard. This data can be provided to the developer to investigate issues with the wallet." + Environment.NewLine + debugInfo, Title, MessageBoxButtons.OK, MessageBoxType.Information);
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		private async void generateLegacyAddressToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// Same as getNewAddressToolStripMenuItem_Click with the legacy flag set, except a
				// failure skips the balance reload.
				PlatformServices.SetClipboardText(await walletd.GetNewAddress(true));
			}
			catch (Exception ex)
			{
				ShowError("Failed to get new address", ex);
				return;
			}
			await UpdateBalance();
		}

		private async void dropDatabaseAndResyncToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				await walletd.BeginResync(true, null);
			}
			catch (Exception ex)
			{
				ShowError("Failed to start resync", ex);
			}
		}

		private async void dropDatabaseAndResyncFromGenesisToolStripMenuItem_Click(object sender, EventArgs e)
		{
			try
			{
				// A start height of 0 resyncs from the first block.
				await walletd.BeginResync(true, 0);
			}
			catch (Exception ex)
			{
				ShowError("Failed to start resync", ex);
			}
		}

		private async void compactWalletDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var ui = new WalletUISupport(this);
			// The progress indicator is disposed asynchronously when the method exits, after
			// compaction either finishes or fails.
			await using var progress = await ui.ShowProgressIndicator("Compacting database...");
			try
			{
				await walletd.CompactDatabase();
			}
			catch (Exception ex)
			{
				ShowError("Failed to compact database", ex);
			}
		}

		/// <summary>
		/// Imports keys from a chosen wallet file or key export. Nothing changes until the user
		/// confirms the count and unlocks the wallet, and the wallet is locked again whether or not
		/// all imports succeed.
		/// </summary>
		private async void importKeysFromElectrumToolStripMenuItem_Click(object sender, EventArgs e)
		{
			string fn;
			using (var dlg = new OpenFileDialog())
			{
				dlg.Title = "Select Electrum wallet file or key export";
				dlg.CheckFileExists = true;
				if (dlg.ShowDialog(this) != DialogResult.Ok)
					return;
				fn = dlg.FileName;
			}
			// Each item holds an address, its key and an optional label.
			var keys = ElectrumImporter.GetAddressWifKeysFromDump(fn).ToArray();
			if (keys.Length == 0)
			{
				MessageBox.Show(this, "No items were found. Select either a csv or json key export from an Electrum wallet or an Electrum wallet file without a password. Only standard segwit wallets are supported.", Title, MessageBoxButtons.OK, MessageBoxType.Error);
				return;
			}
			if (MessageBox.Show(this, keys.Length.ToString() + " items were found. Do you want to import the keys into the current wallet? Note that the addresses can not be removed afterwards and will not be included in your seed!", Title, MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.No) != DialogResult.Yes)
				return;
			var unlockDialog = new UnlockWalletForm(walletd);
			if (unlockDialog.ShowModal(this) != DialogResult.Ok)
				return;
			try
			{
				foreach (var item in keys)
				{
					await walletd.ImportPrivateKey(item.Item2, false);
					// A label from the file is used only when it is non-empty and the address has
					// no label yet, so existing labels are never overwritten.
					if (!String.IsNullOrEmpty(item.Item3) && Settings.Default.GetWalletAddressLabel(item.Item1) == null)
						Settings.Default.SetWalletAddressLabel(item.Item1, item.Item3);
				}
				// Labels are saved once after the loop; if an import throws, the loop stops and
				// this save is skipped.
				Settings.Default.Save();
			}
			catch (Exception ex)
			{
				ShowError("Failed to import addresses", ex);
			}
			finally
			{
				await walletd.Lock();
			}
			UpdateBalance();
		}

		private void importAddressesFromSeedToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The balance reload after the dialog shows any addresses it added.
			new SeedImportForm(walletd).ShowModal(this);
			UpdateBalance();
		}

		private void ShowUpdateNotification()
		{
			// Set before the question so the notice is never shown twice, even if the user says
			// no.
			appUpdateNotified = true;
			if (MessageBox.Show(this, "A new critical update of the Pkt.world wallet is available. Do you want to open the download site?", Title, MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.OK) != DialogResult.Yes)
				return;
			tsmOpenUpdateSite_Click(null, null);
		}

		private void tsmOpenUpdateSite_Click(object sender, EventArgs e)
		{
			OpenURL("https://www.pkt.world/wallet/update");
		}

		protected override void OnWindowStateChanged(EventArgs e)
		{
			base.OnWindowStateChanged(e);
			// Shows a notice deferred by the update check once the window is restored.
			if (Visible && WindowState != WindowState.Minimized && appUpdatePending && !appUpdateNotified)
				ShowUpdateNotification();
		}

		/// <summary>
		/// Toggles mining. Stopping releases the auto-start lock so another process may auto-start.
		/// If starting finds no mining address, the settings dialog opens and a start is retried
		/// only when it returns Yes.
		/// </summary>
		private void startStopMinerToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (miner.Running)
			{
				tslMining.Text = "Stopping miner";
				minerAutoStartLock?.Dispose();
				minerAutoStartLock = null;
				miner.Stop();
				startStopMinerToolStripMenuItem.Text = "Start";
			}
			else
			{
				if (!TryStartMiner())
				{
					tslMining.Text = "Miner not configured";
					var settings = new MinerSettingsDialog(GetWalletAddresses());
					if (settings.ShowModal(this) == DialogResult.Yes)
						TryStartMiner();
				}
			}
		}

		private void minerSettingsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var settings = new MinerSettingsDialog(GetWalletAddresses());
			var result = settings.ShowModal(this);
			// New settings take effect immediately only for a running miner, which is stopped and
			// started again; a stopped miner keeps waiting for Start.
			if (miner.Running && result == DialogResult.Yes)
			{
				tslMining.Text = "Restarting miner";
				miner.Stop();
				TryStartMiner();
			}
		}

		/// <summary>
		/// Waits 10 seconds, then starts only if auto-start is still enabled, the miner is not
		/// already running and this process wins the lock file, so among several instances only one
		/// auto-starts mining.
		/// </summary>
		async void TryMinerAutoStart()
		{
			tslMining.Text = "Starting miner in 10 seconds...";
			await Task.Delay(10000);
			if (Settings.Default.MiningAutoStart && !miner.Running && TryLockMinerAutoStart())
				TryStartMiner();
		}

		bool TryLockMinerAutoStart()
		{
			// The lock is held for the life of the claim, so a repeat call succeeds without
			// reopening the file.
			if (minerAutoStartLock != null)
				return true;
			string dir = Path.Combine(Settings.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTro");
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, "minerstartup.lock");
			// FILE_FLAG_DELETE_ON_CLOSE (0x04000000) is set by DeleteOnClose, but will break Mono.
			var options = (Environment.OSVersion.Platform == PlatformID.Win32NT) ? FileOptions.DeleteOnClose : FileOptions.None;
			try {
				// FileShare.None makes the open fail while another process holds the file, and any
				// failure is reported as false.
				minerAutoStartLock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 32, options);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Returns false only when no mining address is configured, which is what the Start handler
		/// uses to offer the settings dialog. A failure in miner.Start is shown in the status label
		/// and releases the lock.
		/// </summary>
		bool TryStartMiner()
		{
			var settings = Settings.Default;
			if (string.IsNullOrEmpty(settings.MiningWalletAddress))
				return false;
			tslMining.Text = "Starting miner";
			startStopMinerToolStripMenuItem.Text = "Stop";
			// Taking the lock on a manual start also keeps other processes from auto-starting; the
			// result is not needed here.
			TryLockMinerAutoStart();
			try
			{
				miner.Start(settings.MiningWalletAddress, settings.MiningThreads, settings.MinerMode);
			}
			catch (Exception ex)
			{
				tslMining.Text = "Failed to start miner: " + ex.Message;
				startStopMinerToolStripMenuItem.Text = "Start";
				minerAutoStartLock?.Dispose();
				minerAutoStartLock = null;
			}
			return true;
		}

		/// <summary>
		/// Runs every 2 seconds while a miner exists. When the miner is stopped it shows "Not
		/// mining" and drops the cached upload rates.
		/// </summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			if (!miner.Running)
			{
				tslMining.Text = "Not mining";
				miningUploadStats = null;
				return;
			}
			if (++miningStatsCounter >= 10)
			{
				uint accepted = miner.AnnsAccepted - lastAnnAccepted;
				uint rejected = miner.AnnsRejected - lastAnnRejected;
				uint dropped = miner.AnnsDropped - lastAnnDropped;
				// Stats are recomputed every 10 ticks of 2 seconds, so dividing the delta by the 20
				// seconds they span gives kB/s.
				miningUploadStats = string.Format(", {0} kB/s accepted", accepted / 20);
				if (rejected > 0 || dropped > 0)
					miningUploadStats += string.Format(", {0} kB/s dropped", (rejected + dropped) / 20);
				// Advancing each baseline by its delta makes it equal to the counter value just
				// read, so the next delta starts from here.
				lastAnnAccepted += accepted;
				lastAnnRejected += rejected;
				lastAnnDropped += dropped;
				miningStatsCounter = 0;
			}
			uint mined = miner.AnnsMined - lastAnnMined;
			int diff = miner.Difficulty;
			// The hash rate is the mined delta times difficulty, divided by 1000 for kilo-units
			// and by the 2-second tick; 4000 mined at difficulty 10 gives 4000*10/1000/2 = 20
			// Ke/s. The long cast keeps the product from overflowing.
			tslMining.Text = string.Format("Mining block {0} @ {3}: {1} Ke/s{2}", miner.BlockHeight, (long)mined * diff / 1000 / 2, miningUploadStats, diff);
			lastAnnMined += mined;
		}
	}
}
