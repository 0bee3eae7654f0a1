// Headless stand-in for the Eto Mac/Gtk platform (not the real one): menu bars, menu items and
// context menus. Eto's widgets keep the item collections; the `menu` command walks them.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public class MenuItemHandler<TWidget> : WidgetHandlerBase<TWidget>, MenuItem.IHandler where TWidget : MenuItem
    {
        public Keys Shortcut { get; set; }

        public string Text { get; set; }

        public string ToolTip { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Visible { get; set; } = true;

        public void CreateFromCommand(Command command)
        {
        }

        public void AddMenu(int index, MenuItem item)
        {
        }

        public void RemoveMenu(MenuItem item)
        {
        }

        public void Clear()
        {
        }
    }

    public class ButtonMenuItemHandler<TWidget> : MenuItemHandler<TWidget>, ButtonMenuItem.IHandler where TWidget : ButtonMenuItem
    {
        public Image Image { get; set; }
    }

    public class ButtonMenuItemHandler : ButtonMenuItemHandler<ButtonMenuItem>
    {
    }

    public class SubMenuItemHandler : ButtonMenuItemHandler<SubMenuItem>, SubMenuItem.IHandler
    {
    }

    public class SeparatorMenuItemHandler : MenuItemHandler<SeparatorMenuItem>, SeparatorMenuItem.IHandler
    {
    }

    public class ContextMenuHandler : WidgetHandlerBase<ContextMenu>, ContextMenu.IHandler
    {
        public ContextMenuSystemItems IncludeSystemItems { get; set; }

        public void Show(Control relativeTo, PointF? location)
        {
        }

        public void AddMenu(int index, MenuItem item)
        {
        }

        public void RemoveMenu(MenuItem item)
        {
        }

        public void Clear()
        {
        }

        public void RaiseOpening() => ((ContextMenu.ICallback)Callback).OnOpening(Widget, EventArgs.Empty);
    }

    public class MenuBarHandler : WidgetHandlerBase<MenuBar>, MenuBar.IHandler
    {
        ButtonMenuItem applicationMenu;
        ButtonMenuItem helpMenu;
        MenuItem quitItem;
        MenuItem aboutItem;

        /// <summary>The Mac's application menu (named after the program), or Gtk's File menu.</summary>
        public ButtonMenuItem ApplicationMenu
        {
            get
            {
                // A menu left empty at load is trimmed away by Eto, so it is looked up again.
                if (applicationMenu == null || !Widget.Items.Contains(applicationMenu))
                {
                    string name = Host.IsMac ? AppName : "&File";
                    applicationMenu = Widget.Items.GetSubmenu(name, -1000);
                }
                return applicationMenu;
            }
        }

        public ButtonMenuItem HelpMenu
        {
            get
            {
                if (helpMenu == null || !Widget.Items.Contains(helpMenu))
                    helpMenu = Widget.Items.GetSubmenu("&Help", 1000);
                return helpMenu;
            }
        }

        public void SetQuitItem(MenuItem item)
        {
            if (quitItem != null)
                ApplicationMenu.Items.Remove(quitItem);
            quitItem = item;
            if (item != null)
            {
                item.Order = 1000;
                ApplicationMenu.Items.Add(item);
            }
        }

        public void SetAboutItem(MenuItem item)
        {
            var menu = Host.IsMac ? ApplicationMenu : HelpMenu;
            if (aboutItem != null)
                menu.Items.Remove(aboutItem);
            aboutItem = item;
            if (item != null)
            {
                item.Order = -1000;
                menu.Items.Add(item);
            }
        }

        /// <summary>The Mac's standard menus: application, File, Edit, Window and Help.</summary>
        public void CreateSystemMenu()
        {
            if (!Host.IsMac)
                return;
            var app = ApplicationMenu;
            if (quitItem == null)
                SetQuitItem(new ButtonMenuItem((sender, e) => Application.Instance.Quit()) { Text = "Quit " + AppName, Shortcut = Keys.Application | Keys.Q });
            var file = Widget.Items.GetSubmenu("&File", -900);
            if (file.Items.Count == 0)
                file.Items.Add(new ButtonMenuItem((sender, e) => Host.ActiveWindow?.Close()) { Text = "Close Window", Shortcut = Keys.Application | Keys.W, Order = 900 });
            var edit = Widget.Items.GetSubmenu("&Edit", -800);
            if (edit.Items.Count == 0)
            {
                foreach (var text in new[] { "Undo", "Redo", "Cut", "Copy", "Paste", "Select All" })
                    edit.Items.Add(new ButtonMenuItem { Text = text });
            }
            var window = Widget.Items.GetSubmenu("&Window", 900);
            if (window.Items.Count == 0)
                window.Items.Add(new ButtonMenuItem { Text = "Minimize" });
        }

        public void CreateLegacySystemMenu() => CreateSystemMenu();

        static string AppName
        {
            get
            {
                var name = Application.Instance?.Name;
                return string.IsNullOrEmpty(name) ? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Application" : name;
            }
        }

        /// <summary>Puts the items given through ApplicationItems and HelpItems into their menus.</summary>
        public void MergeItems()
        {
            if (Widget.ApplicationItems.Count > 0)
            {
                foreach (var item in Widget.ApplicationItems.ToArray())
                {
                    if (!ApplicationMenu.Items.Contains(item))
                        ApplicationMenu.Items.Add(item);
                }
            }
            if (Widget.HelpItems.Count > 0)
            {
                foreach (var item in Widget.HelpItems.ToArray())
                {
                    if (!HelpMenu.Items.Contains(item))
                        HelpMenu.Items.Add(item);
                }
            }
        }

        public IEnumerable<Command> GetSystemCommands() => Enumerable.Empty<Command>();

        public void AddMenu(int index, MenuItem item)
        {
        }

        public void RemoveMenu(MenuItem item)
        {
        }

        public void Clear()
        {
        }
    }
}
