// Headless stand-in for the Eto Mac/Gtk platform (not the real one): prints a window as text, one
// control a line, followed by its menu items. The format is kept simple for tests to match:
//   == Window: Title ==
//     [ID] Type "text" (readonly) (disabled) (hidden)
//       item 0: "text" key=KEY (selected)
//       columns: A | B
//       row 0: a | b (selected)
//     menu: File/Open profile manager (disabled)
//   == End ==
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    static class Renderer
    {
        /// <summary>A control found in a window, with its enabled and visible state as a user sees it.</summary>
        public class Entry
        {
            public Control Control;
            public bool Enabled;
            public bool Visible;
        }

        public static void PrintWindow(Window window)
        {
            Host.WriteLine("== Window: " + window.Title + " ==");
            var entries = Walk(window);
            foreach (var entry in entries)
            {
                if (IsLayout(entry.Control) && string.IsNullOrEmpty(entry.Control.ID))
                    continue;
                PrintControl(entry);
            }
            if (window.Menu != null)
            {
                ((MenuBarHandler)window.Menu.Handler).MergeItems();
                PrintMenu(window.Menu.Items, null, true);
            }
            foreach (var entry in entries)
            {
                if (!string.IsNullOrEmpty(entry.Control.ID) && entry.Control.ContextMenu != null)
                    PrintMenu(entry.Control.ContextMenu.Items, entry.Control.ID, entry.Enabled);
            }
            Host.WriteLine("== End ==");
        }

        /// <summary>Every control of the window in order, with the state its parents give it.</summary>
        public static List<Entry> Walk(Window window)
        {
            var entries = new List<Entry>();
            var seen = new HashSet<Control> { window };
            Visit(window, window.Enabled, true, entries, seen);
            if (window.Handler is DialogHandler dialog)
            {
                foreach (var button in dialog.PositiveButtons.Concat(dialog.NegativeButtons))
                {
                    if (seen.Add(button))
                        entries.Add(new Entry { Control = button, Enabled = window.Enabled && button.Enabled, Visible = button.Visible });
                }
            }
            return entries;
        }

        static void Visit(Control parent, bool enabled, bool visible, List<Entry> entries, HashSet<Control> seen)
        {
            // A radio button list is shown as one control with its items.
            if (parent is RadioButtonList || !(parent is Container container))
                return;
            foreach (var child in container.Controls)
            {
                if (child == null || !seen.Add(child))
                    continue;
                var entry = new Entry { Control = child, Enabled = enabled && child.Enabled, Visible = visible && child.Visible };
                entries.Add(entry);
                Visit(child, entry.Enabled, entry.Visible, entries, seen);
            }
        }

        /// <summary>Containers that only arrange other controls; printed only when they have an ID.</summary>
        public static bool IsLayout(Control control) =>
            control is Container && !(control is TabControl || control is TabPage || control is RadioButtonList || control is Window);

        public static string TypeName(object widget)
        {
            var type = widget.GetType();
            while (type.Assembly != typeof(Control).Assembly && type.BaseType != null)
                type = type.BaseType;
            return type.Name;
        }

        public static string StripMnemonic(string text) => (text ?? string.Empty).Replace("&&", "\0").Replace("&", "").Replace("\0", "&");

        static string Quote(string text) => "\"" + (text ?? string.Empty).Replace("\r\n", "\\n").Replace("\n", "\\n") + "\"";

        static void PrintControl(Entry entry)
        {
            var control = entry.Control;
            var line = "  [" + control.ID + "] " + TypeName(control);
            var items = new List<string>();
            switch (control)
            {
                case PasswordBox password:
                    line += " " + Quote(new string('*', password.Text.Length)) + (password.ReadOnly ? " (readonly)" : "");
                    break;
                case CheckBox check:
                    line += " " + Quote(StripMnemonic(check.Text)) + (check.Checked == true ? " [x]" : check.Checked == false ? " [ ]" : " [-]");
                    break;
                case RadioButton radio:
                    line += " " + Quote(StripMnemonic(radio.Text)) + (radio.Checked ? " (x)" : " ( )");
                    break;
                case Button button:
                    line += " " + Quote(StripMnemonic(button.Text));
                    break;
                case TextBox textBox:
                    line += " " + Quote(textBox.Text) + (textBox.ReadOnly ? " (readonly)" : "");
                    break;
                case TextControl text:
                    line += " " + Quote(text.Text);
                    break;
                case ComboBox combo:
                    line += " " + Quote(combo.Text) + (combo.ReadOnly ? " (readonly)" : "");
                    items = ListItems(combo);
                    break;
                case ListControl list:
                    line += " " + Quote(list.SelectedValue == null ? "" : ItemText(list, list.SelectedValue));
                    items = ListItems(list);
                    break;
                case RadioButtonList radioList:
                    line += " " + Quote(radioList.SelectedKey);
                    items = RadioItems(radioList);
                    break;
                case NumericStepper stepper:
                    line += " " + stepper.Value.ToString(CultureInfo.InvariantCulture);
                    break;
                case GridView grid:
                    items = GridRows(grid);
                    line += " (" + (items.Count - 1) + " rows)";
                    break;
                case TabControl tabs:
                    line += " " + Quote(tabs.SelectedPage?.Text);
                    break;
                case TabPage page:
                    line += " " + Quote(page.Text) + ((page.Parent as TabControl)?.SelectedPage == page ? " (selected)" : "");
                    break;
                case ImageView imageView:
                    line += imageView.Image == null ? " (no image)" : " " + imageView.Image.Size.Width + "x" + imageView.Image.Size.Height;
                    break;
            }
            if (!entry.Enabled)
                line += " (disabled)";
            if (!entry.Visible)
                line += " (hidden)";
            Host.WriteLine(line);
            foreach (var item in items)
                Host.WriteLine("    " + item);
        }

        public static string ItemText(ListControl list, object item) => list.ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? string.Empty;

        public static string ItemKey(ListControl list, object item) => list.ItemKeyBinding?.GetValue(item);

        static List<string> ListItems(ListControl list)
        {
            var lines = new List<string>();
            int index = 0;
            foreach (var item in list.DataStore ?? Enumerable.Empty<object>())
            {
                var key = ItemKey(list, item);
                lines.Add("item " + index + ": " + Quote(ItemText(list, item)) + (key != null ? " key=" + key : "") + (index == list.SelectedIndex ? " (selected)" : ""));
                index++;
            }
            return lines;
        }

        static List<string> RadioItems(RadioButtonList list)
        {
            var lines = new List<string>();
            int index = 0;
            foreach (var item in list.DataStore ?? Enumerable.Empty<object>())
            {
                var key = list.ItemKeyBinding?.GetValue(item);
                var text = list.ItemTextBinding?.GetValue(item) ?? item?.ToString();
                lines.Add("item " + index + ": " + Quote(StripMnemonic(text)) + (key != null ? " key=" + key : "") + (index == list.SelectedIndex ? " (selected)" : ""));
                index++;
            }
            return lines;
        }

        /// <summary>The header line, then one line a row with the bound value of each visible column.</summary>
        static List<string> GridRows(GridView grid)
        {
            var columns = grid.Columns.Where(x => x.Visible).ToList();
            var lines = new List<string> { "columns: " + string.Join(" | ", columns.Select(x => x.HeaderText)) };
            var handler = (GridViewHandler)grid.Handler;
            var selected = new HashSet<int>(handler.SelectedRows);
            int index = 0;
            foreach (var item in handler.Rows)
            {
                lines.Add("row " + index + ": " + string.Join(" | ", columns.Select(x => CellValue(x.DataCell, item))) + (selected.Contains(index) ? " (selected)" : ""));
                index++;
            }
            return lines;
        }

        static string CellValue(Cell cell, object item)
        {
            switch (cell)
            {
                case CheckBoxCell check:
                    var value = check.Binding?.GetValue(item);
                    return value == true ? "[x]" : value == false ? "[ ]" : "[-]";
                case TextBoxCell text:
                    return text.Binding?.GetValue(item) ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        static void PrintMenu(IEnumerable<MenuItem> items, string path, bool enabled)
        {
            foreach (var item in items)
            {
                if (item is SeparatorMenuItem)
                    continue;
                var itemPath = (path == null ? "" : path + "/") + StripMnemonic(item.Text);
                bool itemEnabled = enabled && item.Enabled;
                if (item is ButtonMenuItem button && button.Items.Count > 0)
                {
                    if (item.Visible)
                        PrintMenu(button.Items, itemPath, itemEnabled);
                    continue;
                }
                var line = "  menu: " + itemPath;
                if (!itemEnabled)
                    line += " (disabled)";
                if (!item.Visible)
                    line += " (hidden)";
                Host.WriteLine(line);
            }
        }
    }
}
