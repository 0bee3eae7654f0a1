// Headless stand-in for the Eto Mac/Gtk platform (not the real one): the commands read from
// standard input, one a line, each run on the UI loop after the work already posted to it. Each is
// echoed as "> command"; a failure prints a line starting with "error:".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    static class Commands
    {
        class CommandException : Exception
        {
            public CommandException(string message)
                : base(message)
            {
            }
        }

        public static void Execute(string line)
        {
            if (line == null)
            {
                if (Application.Instance?.Handler is ApplicationHandler app)
                    app.QuitAtEndOfInput();
                else
                    Host.Quitting = true;
                return;
            }
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                return;
            Host.WriteLine("> " + line);
            string verb = Word(ref line);
            try
            {
                CheckModal(verb);
                switch (verb)
                {
                    case "show":
                        Show();
                        break;
                    case "set":
                        Set(Word(ref line), line);
                        break;
                    case "click":
                        Click(line);
                        break;
                    case "dblclick":
                        DoubleClick(Word(ref line), line);
                        break;
                    case "menu":
                        Menu(line);
                        break;
                    case "select":
                        Select(Word(ref line), line);
                        break;
                    case "cell":
                        SetCell(Word(ref line), Word(ref line), Word(ref line), line);
                        break;
                    case "answer":
                        Answer(line);
                        break;
                    case "file":
                        if (line.Length == 0)
                            throw new CommandException("file needs a path");
                        var error = Host.PendingFileDialog.Answer(line);
                        if (error != null)
                            throw new CommandException(error);
                        break;
                    case "cancel":
                        if (Host.PendingFileDialog != null)
                            Host.PendingFileDialog.Answer(null);
                        else if (Host.PendingMessageBox != null)
                            Host.PendingMessageBox.Answer(Host.PendingMessageBox.CloseResult);
                        else
                            throw new CommandException("no file dialog or message box is open");
                        break;
                    case "clipboard":
                        PrintClipboard();
                        break;
                    case "wait":
                        if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                            throw new CommandException("wait needs a number of seconds");
                        Host.WaitSeconds(seconds);
                        break;
                    case "close":
                        Close();
                        break;
                    case "image":
                        SaveImage(Word(ref line), line);
                        break;
                    case "quit":
                        ((ApplicationHandler)Application.Instance.Handler).QuitAtEndOfInput();
                        break;
                    default:
                        throw new CommandException("unknown command '" + verb + "'");
                }
            }
            catch (CommandException ex)
            {
                Host.WriteLine("error: " + ex.Message);
            }
        }

        static string Word(ref string line)
        {
            line = line.TrimStart();
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            line = space < 0 ? string.Empty : line.Substring(space + 1);
            return word;
        }

        /// <summary>While a message box or file dialog waits, only the commands that answer it work.</summary>
        static void CheckModal(string verb)
        {
            if (Host.PendingMessageBox != null && !new[] { "show", "answer", "cancel", "close", "clipboard", "wait", "quit" }.Contains(verb))
                throw new CommandException("a message box is waiting for an answer");
            if (Host.PendingMessageBox == null && Host.PendingFileDialog != null && !new[] { "show", "file", "cancel", "close", "clipboard", "wait", "quit" }.Contains(verb))
                throw new CommandException("a file dialog is waiting for a file");
            if (verb == "answer" && Host.PendingMessageBox == null)
                throw new CommandException("no message box is open");
            if (verb == "file" && Host.PendingFileDialog == null)
                throw new CommandException("no file dialog is open");
        }

        static Window ActiveWindow => Host.ActiveWindow ?? throw new CommandException("no window is open");

        static void Show()
        {
            if (Host.PendingMessageBox != null)
                Host.PendingMessageBox.Print();
            else if (Host.PendingFileDialog != null)
                Host.WriteLine("-- OpenFileDialog: " + Host.PendingFileDialog.Title + " --");
            else
                Renderer.PrintWindow(ActiveWindow);
        }

        /// <summary>Finds a control of the active window by ID, or by its text without '&' when byText is set.</summary>
        static Renderer.Entry Find(string id, bool byText = false)
        {
            var entries = Renderer.Walk(ActiveWindow);
            var entry = entries.FirstOrDefault(x => x.Control.ID == id);
            if (entry == null && byText)
            {
                entry = entries.FirstOrDefault(x => x.Visible && (x.Control is Button || x.Control is LinkButton) && Renderer.StripMnemonic(((TextControl)x.Control).Text) == id)
                    ?? entries.FirstOrDefault(x => (x.Control is Button || x.Control is LinkButton) && Renderer.StripMnemonic(((TextControl)x.Control).Text) == id);
            }
            if (entry == null)
                throw new CommandException("unknown control '" + id + "'");
            return entry;
        }

        static Renderer.Entry FindUsable(string id, bool byText = false)
        {
            var entry = Find(id, byText);
            if (!entry.Visible)
                throw new CommandException("'" + id + "' is hidden");
            if (!entry.Enabled)
                throw new CommandException("'" + id + "' is disabled");
            return entry;
        }

        static void Set(string id, string value)
        {
            var control = FindUsable(id).Control;
            switch (control)
            {
                case PasswordBox password:
                    if (password.ReadOnly)
                        throw new CommandException("'" + id + "' is read-only");
                    password.Text = value;
                    break;
                case TextBox textBox:
                    if (textBox.ReadOnly)
                        throw new CommandException("'" + id + "' is read-only");
                    textBox.Text = value;
                    break;
                case CheckBox check:
                    check.Checked = ParseBool(value, check.ThreeState);
                    break;
                case RadioButton radio:
                    ((RadioButtonHandler)radio.Handler).PerformClick();
                    break;
                case NumericStepper stepper:
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                        throw new CommandException("'" + value + "' is not a number");
                    ((NumericStepperHandler)stepper.Handler).SetUserValue(number);
                    break;
                case ComboBox combo:
                    int comboIndex = IndexOf(combo.DataStore, x => Renderer.ItemKey(combo, x), x => Renderer.ItemText(combo, x), value);
                    combo.SelectedIndex = comboIndex;
                    if (comboIndex < 0)
                        combo.Text = value;
                    break;
                case ListControl list:
                    list.SelectedIndex = Require(IndexOf(list.DataStore, x => Renderer.ItemKey(list, x), x => Renderer.ItemText(list, x), value), value);
                    break;
                case RadioButtonList radioList:
                    int radioIndex = Require(IndexOf(radioList.DataStore, x => radioList.ItemKeyBinding?.GetValue(x), x => Renderer.StripMnemonic(radioList.ItemTextBinding?.GetValue(x)), value), value);
                    // Eto's list raises its events only when one of its buttons is clicked; it keeps
                    // them in a private field, not among its controls.
                    var buttons = typeof(RadioButtonList).GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(radioList) as IList<RadioButton>;
                    if (buttons != null && radioIndex < buttons.Count)
                        ((RadioButtonHandler)buttons[radioIndex].Handler).PerformClick();
                    else
                        radioList.SelectedIndex = radioIndex;
                    break;
                case TabControl tabs:
                    var pages = tabs.Pages.ToList();
                    tabs.SelectedIndex = Require(IndexOf(pages, x => ((TabPage)x).ID, x => Renderer.StripMnemonic(((TabPage)x).Text), value), value);
                    break;
                default:
                    throw new CommandException("'" + id + "' (" + Renderer.TypeName(control) + ") has no value to set");
            }
        }

        static bool? ParseBool(string value, bool threeState)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                case "x":
                case "checked":
                    return true;
                case "false":
                case "no":
                case "off":
                case "0":
                case "":
                case "unchecked":
                    return false;
                case "null":
                case "-":
                    if (threeState)
                        return null;
                    break;
            }
            throw new CommandException("'" + value + "' is not true or false");
        }

        /// <summary>Finds an item by key, then by text; "#N" means index N.</summary>
        static int IndexOf(IEnumerable<object> items, Func<object, string> key, Func<object, string> text, string value)
        {
            var list = (items ?? Enumerable.Empty<object>()).ToList();
            if (value.StartsWith("#", StringComparison.Ordinal) && int.TryParse(value.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                return index >= 0 && index < list.Count ? index : -1;
            int found = list.FindIndex(x => key(x) == value);
            return found >= 0 ? found : list.FindIndex(x => text(x) == value);
        }

        static int Require(int index, string value)
        {
            if (index < 0)
                throw new CommandException("no item '" + value + "'");
            return index;
        }

        static void Click(string target)
        {
            var control = FindUsable(target, true).Control;
            switch (control)
            {
                case Button button:
                    ((ButtonHandler)button.Handler).PerformClick();
                    break;
                case LinkButton link:
                    ((LinkButtonHandler)link.Handler).PerformClick();
                    break;
                case CheckBox check:
                    check.Checked = check.Checked != true;
                    break;
                case RadioButton radio:
                    ((RadioButtonHandler)radio.Handler).PerformClick();
                    break;
                default:
                    var callback = (Control.ICallback)((ICallbackSource)control).Callback;
                    callback.OnMouseDown(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
                    callback.OnMouseUp(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
                    break;
            }
        }

        static void DoubleClick(string id, string row)
        {
            var control = FindUsable(id).Control;
            int index = -1;
            if (row.Length > 0 && !int.TryParse(row, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                throw new CommandException("'" + row + "' is not a row number");
            if (control is GridView grid)
            {
                var handler = (GridViewHandler)grid.Handler;
                if (index >= 0)
                    handler.SelectedRows = new[] { CheckRow(handler.Rows.Count, index) };
                handler.DoubleClick(index >= 0 ? index : handler.SelectedRows.FirstOrDefault());
            }
            else if (control is ListBox list)
            {
                if (index >= 0)
                    list.SelectedIndex = CheckRow(list.DataStore?.Count() ?? 0, index);
                ((ListBoxHandler)list.Handler).Activate();
            }
            var callback = (Control.ICallback)((ICallbackSource)control).Callback;
            callback.OnMouseDoubleClick(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty));
        }

        static int CheckRow(int count, int row)
        {
            if (row < 0 || row >= count)
                throw new CommandException("row " + row + " does not exist");
            return row;
        }

        static void Menu(string path)
        {
            var parts = path.Split('/');
            var window = ActiveWindow;
            IEnumerable<MenuItem> items;
            var host = parts.Length > 1 ? Renderer.Walk(window).FirstOrDefault(x => x.Control.ID == parts[0] && x.Control.ContextMenu != null) : null;
            int start = 0;
            if (host != null)
            {
                if (!host.Visible || !host.Enabled)
                    throw new CommandException("'" + parts[0] + "' is " + (host.Visible ? "disabled" : "hidden"));
                ((ContextMenuHandler)host.Control.ContextMenu.Handler).RaiseOpening();
                items = host.Control.ContextMenu.Items;
                start = 1;
            }
            else
            {
                if (window.Menu == null)
                    throw new CommandException("the active window has no menu");
                ((MenuBarHandler)window.Menu.Handler).MergeItems();
                items = window.Menu.Items;
            }
            MenuItem item = null;
            for (int i = start; i < parts.Length; i++)
            {
                item = items.FirstOrDefault(x => !(x is SeparatorMenuItem) && Renderer.StripMnemonic(x.Text) == parts[i]);
                if (item == null)
                    throw new CommandException("unknown menu item '" + path + "'");
                if (!item.Visible)
                    throw new CommandException("menu item '" + path + "' is hidden");
                if (!item.Enabled)
                    throw new CommandException("menu item '" + path + "' is disabled");
                if (i < parts.Length - 1)
                {
                    if (!(item is ButtonMenuItem submenu))
                        throw new CommandException("unknown menu item '" + path + "'");
                    items = submenu.Items;
                }
            }
            if (item == null || (item is ButtonMenuItem button && button.Items.Count > 0))
                throw new CommandException("menu item '" + path + "' is a submenu");
            item.PerformClick();
        }

        static void Select(string id, string rows)
        {
            var control = FindUsable(id).Control;
            var indexes = rows.Trim() == "none" || rows.Trim() == "-1" || rows.Trim().Length == 0 ? new int[0] : rows.Split(',').Select(x =>
            {
                if (!int.TryParse(x.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    throw new CommandException("'" + x + "' is not a row number");
                return n;
            }).ToArray();
            if (control is GridView grid)
            {
                var handler = (GridViewHandler)grid.Handler;
                int count = handler.Rows.Count;
                foreach (var index in indexes)
                    CheckRow(count, index);
                if (indexes.Length > 1 && !grid.AllowMultipleSelection)
                    throw new CommandException("'" + id + "' selects one row at a time");
                handler.SelectedRows = indexes;
            }
            else if (control is ListControl list)
            {
                if (indexes.Length > 1)
                    throw new CommandException("'" + id + "' selects one item at a time");
                list.SelectedIndex = indexes.Length == 0 ? -1 : CheckRow(list.DataStore?.Count() ?? 0, indexes[0]);
            }
            else
                throw new CommandException("'" + id + "' (" + Renderer.TypeName(control) + ") has no rows");
        }

        static void SetCell(string id, string row, string property, string value)
        {
            if (!(FindUsable(id).Control is GridView grid))
                throw new CommandException("'" + id + "' is not a grid");
            var rows = ((GridViewHandler)grid.Handler).Rows;
            if (!int.TryParse(row, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                throw new CommandException("'" + row + "' is not a row number");
            var item = rows[CheckRow(rows.Count, index)];
            var info = item?.GetType().GetProperty(property);
            if (info == null || !info.CanWrite)
                throw new CommandException("row " + index + " has no settable property '" + property + "'");
            var type = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
            object converted;
            try
            {
                if (type == typeof(bool))
                    converted = ParseBool(value, false);
                else if (type == typeof(string))
                    converted = value;
                else
                    converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (!(ex is CommandException))
            {
                throw new CommandException("'" + value + "' is not a " + type.Name);
            }
            info.SetValue(item, converted);
            grid.ReloadData(index);
        }

        static void Answer(string word)
        {
            DialogResult answer;
            switch (word.Trim().ToLowerInvariant())
            {
                case "yes":
                    answer = DialogResult.Yes;
                    break;
                case "no":
                    answer = DialogResult.No;
                    break;
                case "ok":
                    answer = DialogResult.Ok;
                    break;
                case "cancel":
                    answer = DialogResult.Cancel;
                    break;
                default:
                    throw new CommandException("answer yes, no, ok or cancel");
            }
            if (!Host.PendingMessageBox.Answer(answer))
                throw new CommandException("the message box has no '" + word.Trim() + "' button");
        }

        static void PrintClipboard()
        {
            var clipboard = new Clipboard();
            var text = clipboard.Text;
            if (string.IsNullOrEmpty(text))
                Host.WriteLine("clipboard: (empty)");
            else
            {
                foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                    Host.WriteLine("clipboard: " + line);
            }
            var image = clipboard.Image;
            if (image != null)
                Host.WriteLine("clipboard image: " + image.Size.Width + "x" + image.Size.Height);
        }

        static void Close()
        {
            if (Host.PendingMessageBox != null)
                Host.PendingMessageBox.Answer(Host.PendingMessageBox.CloseResult);
            else if (Host.PendingFileDialog != null)
                Host.PendingFileDialog.Answer(null);
            else
                ((IHeadlessWindow)ActiveWindow.Handler).Close();
        }

        static void SaveImage(string id, string path)
        {
            var control = Find(id).Control;
            var image = (control as ImageView)?.Image ?? (control as Button)?.Image;
            if (!(image is Bitmap bitmap))
                throw new CommandException("'" + id + "' shows no bitmap");
            if (path.Length == 0)
                throw new CommandException("image needs a file path");
            bitmap.Save(path, ImageFormat.Png);
            Host.WriteLine("image: " + bitmap.Width + "x" + bitmap.Height + " saved to " + path);
        }
    }
}
