// Headless stand-in for the Eto Mac/Gtk platform (not the real one): no Eto platform package is
// served here, so this platform renders windows as text on standard output and takes commands on
// standard input. Built as Eto.macOS (Eto.Mac.Platform) and as Eto.Gtk (Eto.GtkSharp.Platform).
using Eto.Drawing;
using Eto.Forms;
#if MAC
using Eto.Mac.Drawing;
using Eto.Mac.Forms;
#else
using Eto.GtkSharp.Drawing;
using Eto.GtkSharp.Forms;
#endif

#if MAC
namespace Eto.Mac
#else
namespace Eto.GtkSharp
#endif
{
    public class Platform : Eto.Platform
    {
#if MAC
        public override string ID => "mac64";

        public override bool IsMac => true;
#else
        public override string ID => "gtk";

        public override bool IsGtk => true;
#endif

        public override bool IsDesktop => true;

        public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;

        public Platform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<TabControl.IHandler>(() => new TabControlHandler());
            Add<TabPage.IHandler>(() => new TabPageHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<LinkButton.IHandler>(() => new LinkButtonHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<PasswordBox.IHandler>(() => new PasswordBoxHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<RadioButton.IHandler>(() => new RadioButtonHandler());
            Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
            Add<ImageView.IHandler>(() => new ImageViewHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<ComboBox.IHandler>(() => new ComboBoxHandler());
            Add<ListBox.IHandler>(() => new ListBoxHandler());
            Add<GridView.IHandler>(() => new GridViewHandler());
            Add<GridColumn.IHandler>(() => new GridColumnHandler());
            Add<TextBoxCell.IHandler>(() => new TextBoxCellHandler());
            Add<CheckBoxCell.IHandler>(() => new CheckBoxCellHandler());
            Add<MenuBar.IHandler>(() => new MenuBarHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<SubMenuItem.IHandler>(() => new SubMenuItemHandler());
            Add<SeparatorMenuItem.IHandler>(() => new SeparatorMenuItemHandler());
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<UITimer.IHandler>(() => new UITimerHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<Clipboard.IHandler>(() => new ClipboardHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Icon.IHandler>(() => new IconHandler());
        }
    }
}
