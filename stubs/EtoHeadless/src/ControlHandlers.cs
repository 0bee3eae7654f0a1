// Headless stand-in for the Eto Mac/Gtk platform (not the real one): the base handlers. They keep
// the values Eto gives them and raise the widget's change events through its callback.
using System;
using System.Collections.Generic;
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
    public abstract class WidgetHandlerBase<TWidget> : Widget.IHandler, IDisposable where TWidget : Widget
    {
        public TWidget Widget { get; set; }

        Widget Widget.IHandler.Widget
        {
            get => Widget;
            set => Widget = (TWidget)value;
        }

        public string ID { get; set; }

        public IntPtr NativeHandle => IntPtr.Zero;

        /// <summary>The widget's callback object (ICallback of its type), used to raise its events.</summary>
        protected object Callback => ((ICallbackSource)Widget).Callback;

        /// <summary>
        /// Stores the value in the field; true when it differs from the old one, so that the
        /// caller raises the widget's change event.
        /// </summary>
        protected static bool Change<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            return true;
        }

        public virtual void Initialize()
        {
        }

        // Events are always raised through the callback, so subscribing needs no native hook.
        public void HandleEvent(string id, bool defaultEvent = false)
        {
        }

        public void UnhandleEvent(string id)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class ControlHandler<TWidget> : WidgetHandlerBase<TWidget>, Control.IHandler where TWidget : Control
    {
        Size size = new Size(-1, -1);
        bool enabled = true;

        protected Control.ICallback ControlCallback => (Control.ICallback)Callback;

        public Color BackgroundColor { get; set; }

        public virtual Size Size
        {
            get => size;
            set
            {
                if (Change(ref size, value))
                    ControlCallback.OnSizeChanged(Widget, EventArgs.Empty);
            }
        }

        public int Width
        {
            get => Size.Width;
            set => Size = new Size(value, Size.Height);
        }

        public int Height
        {
            get => Size.Height;
            set => Size = new Size(Size.Width, value);
        }

        public virtual bool Enabled
        {
            get => enabled;
            set
            {
                if (Change(ref enabled, value))
                    ControlCallback.OnEnabledChanged(Widget, EventArgs.Empty);
            }
        }

        public bool HasFocus => false;

        public virtual bool Visible { get; set; } = true;

        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();

        public Point Location { get; set; }

        public string ToolTip { get; set; }

        public Cursor Cursor { get; set; }

        public int TabIndex { get; set; }

        public bool TabStop { get; set; } = true;

        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        public bool AllowDrop { get; set; }

        public bool IsMouseCaptured => false;

        public ContextMenu ContextMenu { get; set; }

        public void Invalidate(bool invalidateChildren)
        {
        }

        public void Invalidate(Rectangle rect, bool invalidateChildren)
        {
        }

        public void SuspendLayout()
        {
        }

        public void ResumeLayout()
        {
        }

        public void Focus()
        {
        }

        public virtual void OnPreLoad(EventArgs e)
        {
        }

        public virtual void OnLoad(EventArgs e)
        {
        }

        public virtual void OnLoadComplete(EventArgs e)
        {
        }

        public virtual void OnUnLoad(EventArgs e)
        {
        }

        public void SetParent(Container oldParent, Container newParent)
        {
        }

        public void MapPlatformCommand(string systemCommand, Command command)
        {
        }

        public PointF PointFromScreen(PointF point) => point;

        public PointF PointToScreen(PointF point) => point;

        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset)
        {
        }

        public Window GetNativeParentWindow() => null;

        public SizeF GetPreferredSize(SizeF availableSize) => new SizeF(Math.Max(0, Size.Width), Math.Max(0, Size.Height));

        public void UpdateLayout()
        {
        }

        public bool CaptureMouse() => false;

        public void ReleaseMouseCapture()
        {
        }

        public void AddGesture(Gesture gesture)
        {
        }

        public void ClearGestures()
        {
        }

        public void RemoveGesture(Gesture gesture)
        {
        }
    }

    public class CommonControlHandler<TWidget> : ControlHandler<TWidget>, CommonControl.IHandler where TWidget : CommonControl
    {
        public Font Font { get; set; }
    }

    public class TextControlHandler<TWidget> : CommonControlHandler<TWidget>, TextControl.IHandler where TWidget : TextControl
    {
        string text = string.Empty;

        public virtual string Text
        {
            get => text;
            set
            {
                value = value ?? string.Empty;
                if (Change(ref text, value))
                    ((TextControl.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; }

        public bool UseMnemonic { get; set; } = true;

        public bool AlwaysShowMnemonic { get; set; }
    }

    public class ContainerHandler<TWidget> : ControlHandler<TWidget>, Container.IHandler where TWidget : Container
    {
        public virtual Size ClientSize
        {
            get => Size;
            set => Size = value;
        }

        public bool RecurseToChildren => true;
    }

    public class PanelHandler<TWidget> : ContainerHandler<TWidget>, Panel.IHandler where TWidget : Panel
    {
        public Control Content { get; set; }

        public Padding Padding { get; set; }

        public Size MinimumSize { get; set; }
    }

    public class PanelHandler : PanelHandler<Panel>
    {
    }
}
