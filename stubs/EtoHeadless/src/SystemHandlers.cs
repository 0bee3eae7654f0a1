// Headless stand-in for the Eto Mac/Gtk platform (not the real one): UI timers, message boxes, the
// open file dialog and the clipboard (kept in memory).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public class UITimerHandler : WidgetHandlerBase<UITimer>, UITimer.IHandler
    {
        double interval = 1;
        bool running;

        /// <summary>When the next tick is due, in seconds of the host's clock.</summary>
        public double Due;

        public double Interval
        {
            get => interval;
            set
            {
                interval = Math.Max(0.001, value);
                if (running)
                    Host.StartTimer(this);
            }
        }

        public void Start()
        {
            running = true;
            Host.StartTimer(this);
        }

        public void Stop()
        {
            running = false;
            Host.StopTimer(this);
        }

        public void Tick() => ((UITimer.ICallback)Callback).OnElapsed(Widget, EventArgs.Empty);

        public override void Dispose() => Stop();
    }

    public class MessageBoxHandler : MessageBox.IHandler
    {
        DialogResult? result;

        public string Text { get; set; }

        public string Caption { get; set; }

        public MessageBoxType Type { get; set; }

        public MessageBoxButtons Buttons { get; set; }

        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult[] Allowed
        {
            get
            {
                switch (Buttons)
                {
                    case MessageBoxButtons.OKCancel:
                        return new[] { DialogResult.Ok, DialogResult.Cancel };
                    case MessageBoxButtons.YesNo:
                        return new[] { DialogResult.Yes, DialogResult.No };
                    case MessageBoxButtons.YesNoCancel:
                        return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                    default:
                        return new[] { DialogResult.Ok };
                }
            }
        }

        /// <summary>What closing the box without a button gives: Cancel, else No, else OK.</summary>
        public DialogResult CloseResult => Allowed.Contains(DialogResult.Cancel) ? DialogResult.Cancel : Allowed.Contains(DialogResult.No) ? DialogResult.No : DialogResult.Ok;

        public DialogResult ShowDialog(Control parent)
        {
            if (Host.Quitting)
                return CloseResult;
            Print();
            var previous = Host.PendingMessageBox;
            Host.PendingMessageBox = this;
            try
            {
                Host.RunLoop(() => result != null);
            }
            finally
            {
                Host.PendingMessageBox = previous;
            }
            return result ?? CloseResult;
        }

        public void Print()
        {
            Host.WriteLine("-- MessageBox: " + Caption + " --");
            Host.WriteLine("  type: " + Type);
            foreach (var line in (Text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                Host.WriteLine("  text: " + line);
            Host.WriteLine("  buttons: " + string.Join(" ", Allowed.Select(x => x.ToString().ToLowerInvariant())));
            Host.WriteLine("-- End --");
        }

        public bool Answer(DialogResult answer)
        {
            if (!Allowed.Contains(answer))
                return false;
            result = answer;
            Host.Wake();
            return true;
        }
    }

    public class OpenFileDialogHandler : WidgetHandlerBase<OpenFileDialog>, OpenFileDialog.IHandler
    {
        readonly List<FileFilter> filters = new List<FileFilter>();
        DialogResult? result;

        public string FileName { get; set; }

        public int CurrentFilterIndex { get; set; }

        public bool CheckFileExists { get; set; }

        public string Title { get; set; }

        public Uri Directory { get; set; }

        public bool MultiSelect { get; set; }

        public IEnumerable<string> Filenames => FileName == null ? Enumerable.Empty<string>() : new[] { FileName };

        public void InsertFilter(int index, FileFilter filter) => filters.Insert(index, filter);

        public void RemoveFilter(int index) => filters.RemoveAt(index);

        public void ClearFilters() => filters.Clear();

        public DialogResult ShowDialog(Window parent)
        {
            if (Host.Quitting)
                return DialogResult.Cancel;
            result = null;
            Host.WriteLine("-- OpenFileDialog: " + Title + " --");
            var previous = Host.PendingFileDialog;
            Host.PendingFileDialog = this;
            try
            {
                Host.RunLoop(() => result != null);
            }
            finally
            {
                Host.PendingFileDialog = previous;
            }
            return result ?? DialogResult.Cancel;
        }

        /// <summary>Answers with a file (null cancels); returns an error message or null.</summary>
        public string Answer(string path)
        {
            if (path == null)
            {
                result = DialogResult.Cancel;
                return null;
            }
            path = Path.GetFullPath(path);
            if (CheckFileExists && !File.Exists(path))
                return "file not found: " + path;
            FileName = path;
            result = DialogResult.Ok;
            Host.Wake();
            return null;
        }
    }

    public class ClipboardHandler : WidgetHandlerBase<Clipboard>, Clipboard.IHandler
    {
        const string TextType = "text/plain";
        const string HtmlType = "text/html";
        const string ImageType = "image";
        const string UrisType = "text/uri-list";

        /// <summary>The one clipboard every Clipboard instance shares.</summary>
        static readonly Dictionary<string, object> data = new Dictionary<string, object>();

        static object Get(string type)
        {
            lock (data)
                return data.TryGetValue(type, out var value) ? value : null;
        }

        static void Set(string type, object value)
        {
            lock (data)
            {
                if (value == null)
                    data.Remove(type);
                else
                    data[type] = value;
            }
        }

        public string[] Types
        {
            get
            {
                lock (data)
                    return data.Keys.ToArray();
            }
        }

        public bool ContainsText => Get(TextType) != null;

        public bool ContainsHtml => Get(HtmlType) != null;

        public bool ContainsImage => Get(ImageType) != null;

        public bool ContainsUris => Get(UrisType) != null;

        public string Text
        {
            get => Get(TextType) as string;
            set => Set(TextType, value);
        }

        public string Html
        {
            get => Get(HtmlType) as string;
            set => Set(HtmlType, value);
        }

        public Image Image
        {
            get => Get(ImageType) as Image;
            set => Set(ImageType, value);
        }

        public Uri[] Uris
        {
            get => Get(UrisType) as Uri[];
            set => Set(UrisType, value);
        }

        public void SetString(string value, string type) => Set(type, value);

        public void SetData(byte[] value, string type) => Set(type, value);

        public string GetString(string type) => Get(type) as string;

        public bool Contains(string type) => Get(type) != null;

        public byte[] GetData(string type) => Get(type) as byte[];

        public void Clear()
        {
            lock (data)
                data.Clear();
        }

        public void SetObject(object value, string type) => Set(type, value);

        public T GetObject<T>(string type) => Get(type) is T value ? value : default;

        public object GetObject(string type) => Get(type);

        public object GetObject(string type, Type objectType)
        {
            var value = Get(type);
            return objectType == null || objectType.IsInstanceOfType(value) ? value : null;
        }

        public bool TrySetObject(object value, string type)
        {
            Set(type, value);
            return true;
        }

        public bool TryGetObject(string type, Type objectType, out object value)
        {
            value = GetObject(type, objectType);
            return value != null;
        }
    }
}
