// Headless stand-in for the Eto Mac/Gtk platform (not the real one): forms and dialogs. A window is
// printed when it opens; a modal dialog runs a nested loop until it closes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    /// <summary>What the commands need of any window handler.</summary>
    interface IHeadlessWindow
    {
        bool IsOpen { get; }

        void Close();
    }

    public class WindowHandler<TWidget> : PanelHandler<TWidget>, Window.IHandler, IHeadlessWindow where TWidget : Window
    {
        WindowState windowState = WindowState.Normal;
        bool hidden;

        /// <summary>True from the moment the window is shown until it is closed.</summary>
        public bool IsOpen { get; private set; }

        protected Window.ICallback WindowCallback => (Window.ICallback)Callback;

        public ToolBar ToolBar { get; set; }

        public Rectangle Bounds
        {
            get => new Rectangle(Location, Size);
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public double Opacity { get; set; } = 1;

        public string Title { get; set; } = string.Empty;

        public Screen Screen => null;

        public MenuBar Menu { get; set; }

        public Icon Icon { get; set; }

        public bool Resizable { get; set; } = true;

        public bool Maximizable { get; set; } = true;

        public bool Minimizable { get; set; } = true;

        public bool Closeable { get; set; } = true;

        public bool ShowInTaskbar { get; set; } = true;

        public bool Topmost { get; set; }

        public WindowState WindowState
        {
            get => windowState;
            set
            {
                if (Change(ref windowState, value))
                    WindowCallback.OnWindowStateChanged(Widget, EventArgs.Empty);
            }
        }

        public Rectangle RestoreBounds => Bounds;

        public WindowStyle WindowStyle { get; set; }

        public float LogicalPixelSize => 1;

        public bool MovableByWindowBackground { get; set; }

        public bool AutoSize { get; set; }

        public Window Owner { get; private set; }

        public override Size ClientSize
        {
            get => Size;
            set => Size = value;
        }

        public override bool Visible
        {
            get => IsOpen && !hidden;
            set
            {
                if (value == !hidden)
                    return;
                hidden = !value;
                if (value && !IsOpen && Widget is Form form)
                    form.Show();
            }
        }

        public void BringToFront()
        {
            if (IsOpen)
            {
                Host.Windows.Remove(Widget);
                Host.Windows.Add(Widget);
            }
        }

        public void SendToBack()
        {
        }

        public void SetOwner(Window owner)
        {
            Owner = owner;
        }

        /// <summary>Shows the window: adds it to the open windows, raises LoadComplete and Shown, and prints it.</summary>
        protected void Open()
        {
            if (IsOpen)
            {
                hidden = false;
                return;
            }
            IsOpen = true;
            hidden = false;
            Host.Windows.Add(Widget);
            // Eto's Show and ShowModal raise PreLoad and Load; LoadComplete and Shown come from the platform.
            WindowCallback.OnLoadComplete(Widget, EventArgs.Empty);
            if (IsOpen)
                ControlCallback.OnShown(Widget, EventArgs.Empty);
            if (IsOpen)
                Renderer.PrintWindow(Widget);
        }

        /// <summary>Closes as the window's close box does: Closing may cancel it, then Closed.</summary>
        public virtual void Close()
        {
            if (!IsOpen)
                return;
            var args = new CancelEventArgs();
            WindowCallback.OnClosing(Widget, args);
            if (args.Cancel && !Host.Quitting)
                return;
            FinishClose();
        }

        protected void FinishClose()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            Host.Windows.Remove(Widget);
            Host.WriteLine("== Closed: " + Title + " ==");
            WindowCallback.OnClosed(Widget, EventArgs.Empty);
            OnClosedByHandler();
            Host.Wake();
        }

        protected virtual void OnClosedByHandler()
        {
        }
    }

    public class FormHandler : WindowHandler<Form>, Form.IHandler
    {
        public bool ShowActivated { get; set; } = true;

        public bool CanFocus { get; set; } = true;

        public void Show()
        {
            if (Host.Quitting)
                return;
            Open();
        }

        public override void Close()
        {
            var app = Application.Instance;
            // The Mac keeps the main form unless AllowClosingMainForm is set; it is only hidden.
            if (Host.IsMac && app?.MainForm == Widget && app.Handler is ApplicationHandler handler && !handler.AllowClosingMainForm)
            {
                var args = new CancelEventArgs();
                WindowCallback.OnClosing(Widget, args);
                if (!args.Cancel)
                    Visible = false;
                return;
            }
            base.Close();
        }

        protected override void OnClosedByHandler()
        {
            // Gtk ends the application when its main form closes; the Mac keeps running.
            var app = Application.Instance;
            if (!Host.IsMac && app != null && app.MainForm == Widget)
                app.Quit();
        }
    }

    public class DialogHandler : WindowHandler<Dialog>, Dialog.IHandler
    {
        TaskCompletionSource<bool> modalTask;

        public readonly List<Button> PositiveButtons = new List<Button>();

        public readonly List<Button> NegativeButtons = new List<Button>();

        public DialogDisplayMode DisplayMode { get; set; }

        public Button DefaultButton { get; set; }

        public Button AbortButton { get; set; }

        public void ShowModal()
        {
            if (Host.Quitting)
                return;
            Open();
            Host.RunLoop(() => !IsOpen);
        }

        public Task ShowModalAsync()
        {
            modalTask = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Host.Quitting)
                modalTask.SetResult(true);
            else
                Open();
            return modalTask.Task;
        }

        public void InsertDialogButton(bool positive, int index, Button item)
        {
            (positive ? PositiveButtons : NegativeButtons).Insert(index, item);
        }

        public void RemoveDialogButton(bool positive, int index, Button item)
        {
            (positive ? PositiveButtons : NegativeButtons).Remove(item);
        }

        protected override void OnClosedByHandler()
        {
            modalTask?.TrySetResult(true);
        }
    }
}
