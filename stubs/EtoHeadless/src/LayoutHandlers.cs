// Headless stand-in for the Eto Mac/Gtk platform (not the real one): layouts and containers. Eto's
// own widgets keep the cells and children; these handlers only keep the values they are given.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public class TableLayoutHandler : ContainerHandler<TableLayout>, TableLayout.IHandler
    {
        readonly HashSet<int> scaledColumns = new HashSet<int>();
        readonly HashSet<int> scaledRows = new HashSet<int>();

        public Size Spacing { get; set; }

        public Padding Padding { get; set; }

        public void CreateControl(int cols, int rows)
        {
        }

        public bool GetColumnScale(int column) => scaledColumns.Contains(column);

        public void SetColumnScale(int column, bool scale)
        {
            if (scale)
                scaledColumns.Add(column);
            else
                scaledColumns.Remove(column);
        }

        public bool GetRowScale(int row) => scaledRows.Contains(row);

        public void SetRowScale(int row, bool scale)
        {
            if (scale)
                scaledRows.Add(row);
            else
                scaledRows.Remove(row);
        }

        public void Update()
        {
        }

        public void Add(Control control, int x, int y)
        {
        }

        public void Move(Control control, int x, int y)
        {
        }

        public void Remove(Control control)
        {
        }
    }

    public class TabControlHandler : ContainerHandler<TabControl>, TabControl.IHandler
    {
        readonly List<TabPage> pages = new List<TabPage>();
        int selectedIndex = -1;

        public DockPosition TabPosition { get; set; }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (Change(ref selectedIndex, value))
                    ((TabControl.ICallback)Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }

        public void InsertTab(int index, TabPage page)
        {
            pages.Insert(index, page);
            // The first page is selected as it is added, without an event, as the native controls do.
            if (selectedIndex < 0)
                selectedIndex = 0;
            else if (index <= selectedIndex)
                selectedIndex++;
        }

        public void ClearTabs()
        {
            pages.Clear();
            selectedIndex = -1;
        }

        public void RemoveTab(int index, TabPage page)
        {
            pages.Remove(page);
            if (pages.Count == 0)
                SelectedIndex = -1;
            else if (index < selectedIndex || selectedIndex >= pages.Count)
                SelectedIndex = Math.Max(0, selectedIndex - 1);
        }
    }

    public class TabPageHandler : PanelHandler<TabPage>, TabPage.IHandler
    {
        public string Text { get; set; }

        public Image Image { get; set; }
    }
}
