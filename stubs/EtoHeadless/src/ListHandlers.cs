// Headless stand-in for the Eto Mac/Gtk platform (not the real one): drop-downs, combo boxes, list
// boxes and grids, their columns and cells. Items are read from the data store when printed.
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
    public class ListControlHandler<TWidget> : CommonControlHandler<TWidget>, ListControl.IHandler where TWidget : ListControl
    {
        IEnumerable<object> dataStore;
        int selectedIndex = -1;

        public IEnumerable<object> DataStore
        {
            get => dataStore;
            set
            {
                dataStore = value;
                SelectedIndex = -1;
            }
        }

        public List<object> Items => dataStore?.ToList() ?? new List<object>();

        public virtual int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (Change(ref selectedIndex, value))
                    ((ListControl.ICallback)Callback).OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; }

        public IIndirectBinding<string> ItemTextBinding { get; set; }

        public IIndirectBinding<string> ItemKeyBinding { get; set; }

        public string GetItemText(object item) => Widget.ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? string.Empty;

        public string GetItemKey(object item) => Widget.ItemKeyBinding?.GetValue(item);
    }

    public class DropDownHandler<TWidget> : ListControlHandler<TWidget>, DropDown.IHandler where TWidget : DropDown
    {
        public bool ShowBorder { get; set; } = true;
    }

    public class DropDownHandler : DropDownHandler<DropDown>
    {
    }

    public class ComboBoxHandler : DropDownHandler<ComboBox>, ComboBox.IHandler
    {
        string text = string.Empty;

        public override int SelectedIndex
        {
            get => base.SelectedIndex;
            set
            {
                if (value >= 0)
                {
                    var items = Items;
                    if (value < items.Count)
                        SetText(GetItemText(items[value]));
                }
                base.SelectedIndex = value;
            }
        }

        public string Text
        {
            get => text;
            set => SetText(value);
        }

        void SetText(string value)
        {
            value = value ?? string.Empty;
            if (Change(ref text, value))
                ((ComboBox.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty);
        }

        public bool ReadOnly { get; set; }

        public bool AutoComplete { get; set; }
    }

    public class ListBoxHandler : ListControlHandler<ListBox>, ListBox.IHandler
    {
        public BorderType Border { get; set; }

        public IIndirectBinding<Image> ItemImageBinding { get; set; }

        public void Activate() => ((ListBox.ICallback)Callback).OnActivated(Widget, EventArgs.Empty);
    }

    public class GridViewHandler : ControlHandler<GridView>, GridView.IHandler
    {
        IEnumerable<object> dataStore;
        List<int> selectedRows = new List<int>();

        Grid.ICallback GridCallback => (Grid.ICallback)Callback;

        public IEnumerable<object> DataStore
        {
            get => dataStore;
            set
            {
                dataStore = value;
                SelectedRows = Enumerable.Empty<int>();
            }
        }

        public List<object> Rows => dataStore?.ToList() ?? new List<object>();

        public IEnumerable<int> SelectedRows
        {
            get => selectedRows.ToArray();
            set
            {
                var rows = (value ?? Enumerable.Empty<int>()).Distinct().OrderBy(x => x).ToList();
                if (rows.SequenceEqual(selectedRows))
                    return;
                selectedRows = rows;
                GridCallback.OnSelectionChanged(Widget, EventArgs.Empty);
            }
        }

        public IEnumerable<object> SelectedItems
        {
            get
            {
                var rows = Rows;
                return selectedRows.Where(x => x >= 0 && x < rows.Count).Select(x => rows[x]).ToArray();
            }
        }

        public bool ShowHeader { get; set; } = true;

        public int RowHeight { get; set; }

        public bool AllowColumnReordering { get; set; }

        public bool AllowMultipleSelection { get; set; }

        public GridLines GridLines { get; set; }

        public BorderType Border { get; set; }

        public bool IsEditing => false;

        public bool AllowEmptySelection { get; set; } = true;

        public void SelectRow(int row) => SelectedRows = (AllowMultipleSelection ? selectedRows : new List<int>()).Append(row);

        public void UnselectRow(int row) => SelectedRows = selectedRows.Where(x => x != row);

        public void SelectAll() => SelectedRows = Enumerable.Range(0, Rows.Count);

        public void UnselectAll() => SelectedRows = Enumerable.Empty<int>();

        public void BeginEdit(int row, int column)
        {
        }

        public bool CommitEdit() => true;

        public bool CancelEdit() => true;

        public void ScrollToRow(int row)
        {
        }

        public void ReloadData(IEnumerable<int> rows)
        {
        }

        public GridCell GetCellAt(PointF location) => null;

        public GridViewDragInfo GetDragInfo(DragEventArgs args) => null;

        public void DoubleClick(int row)
        {
            var rows = Rows;
            object item = row >= 0 && row < rows.Count ? rows[row] : null;
            var column = Widget.Columns.FirstOrDefault();
            GridCallback.OnCellDoubleClick(Widget, new GridCellMouseEventArgs(column, row, column == null ? -1 : 0, item, MouseButtons.Primary, Keys.None, PointF.Empty));
        }
    }

    public class GridColumnHandler : WidgetHandlerBase<GridColumn>, GridColumn.IHandler
    {
        public string HeaderText { get; set; }

        public bool Resizable { get; set; } = true;

        public bool Sortable { get; set; }

        public bool AutoSize { get; set; } = true;

        public int Width { get; set; }

        public Cell DataCell { get; set; }

        public bool Editable { get; set; }

        public bool Visible { get; set; } = true;

        public bool Expand { get; set; }

        public TextAlignment HeaderTextAlignment { get; set; }

        public int MinWidth { get; set; }

        public int MaxWidth { get; set; } = int.MaxValue;

        public int DisplayIndex { get; set; }

        public string HeaderToolTip { get; set; }

        public IIndirectBinding<string> CellToolTipBinding { get; set; }
    }

    public class TextBoxCellHandler : WidgetHandlerBase<TextBoxCell>, TextBoxCell.IHandler
    {
        public TextAlignment TextAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public AutoSelectMode AutoSelectMode { get; set; }
    }

    public class CheckBoxCellHandler : WidgetHandlerBase<CheckBoxCell>, CheckBoxCell.IHandler
    {
    }
}
