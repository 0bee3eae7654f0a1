// Headless stand-in for the Eto Mac/Gtk platform (not the real one): bitmaps keep their pixels in
// memory (so a QR code can be drawn into one and saved as PNG); icons keep their bytes only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;

#if MAC
namespace Eto.Mac.Drawing
#else
namespace Eto.GtkSharp.Drawing
#endif
{
    public class BitmapHandler : Forms.WidgetHandlerBase<Bitmap>, Bitmap.IHandler
    {
        int[] pixels = new int[1];
        GCHandle pin;

        public Size Size { get; private set; } = new Size(1, 1);

        /// <summary>The pixels as ARGB values, row by row.</summary>
        public int[] Pixels => pixels;

        void Allocate(int width, int height)
        {
            Size = new Size(Math.Max(1, width), Math.Max(1, height));
            pixels = new int[Size.Width * Size.Height];
        }

        public void Create(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                Create(stream);
        }

        /// <summary>Images are not decoded: a PNG's size is read from its header, the pixels stay blank.</summary>
        public void Create(Stream stream)
        {
            var header = new byte[24];
            int read = stream.Read(header, 0, header.Length);
            if (read == 24 && header[1] == 'P' && header[2] == 'N' && header[3] == 'G')
                Allocate(ReadBigEndian(header, 16), ReadBigEndian(header, 20));
            else
                Allocate(1, 1);
        }

        static int ReadBigEndian(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

        public void Create(int width, int height, PixelFormat pixelFormat)
        {
            Allocate(width, height);
            // Formats without alpha start opaque black, like the native bitmaps.
            if (pixelFormat != PixelFormat.Format32bppRgba)
                Array.Fill(pixels, unchecked((int)0xFF000000));
        }

        public void Create(int width, int height, Graphics graphics) => Allocate(width, height);

        public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        {
            Allocate(width, height);
            if (image?.Handler is BitmapHandler source)
            {
                for (int y = 0; y < Size.Height; y++)
                {
                    for (int x = 0; x < Size.Width; x++)
                        pixels[y * Size.Width + x] = source.pixels[(y * source.Size.Height / Size.Height) * source.Size.Width + x * source.Size.Width / Size.Width];
                }
            }
        }

        public Color GetPixel(int x, int y) => Color.FromArgb(pixels[y * Size.Width + x]);

        public void SetPixel(int x, int y, Color color) => pixels[y * Size.Width + x] = color.ToArgb();

        public Bitmap Clone(Rectangle? rectangle = null)
        {
            var area = rectangle ?? new Rectangle(Size);
            var clone = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgba);
            var target = (BitmapHandler)clone.Handler;
            for (int y = 0; y < area.Height; y++)
                Array.Copy(pixels, (area.Y + y) * Size.Width + area.X, target.pixels, y * area.Width, area.Width);
            return clone;
        }

        public BitmapData Lock()
        {
            if (!pin.IsAllocated)
                pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            return new HeadlessBitmapData(this, Widget, pin.AddrOfPinnedObject(), Size.Width * 4);
        }

        public void Unlock(BitmapData bitmapData)
        {
            if (pin.IsAllocated)
                pin.Free();
        }

        public void Save(string fileName, ImageFormat format)
        {
            using (var stream = File.Create(fileName))
                Save(stream, format);
        }

        /// <summary>Writes a PNG whatever the format asked for.</summary>
        public void Save(Stream stream, ImageFormat format) => Png.Write(stream, Size.Width, Size.Height, pixels);

        public override void Dispose()
        {
            if (pin.IsAllocated)
                pin.Free();
        }
    }

    class HeadlessBitmapData : BitmapData
    {
        readonly BitmapHandler handler;

        public HeadlessBitmapData(BitmapHandler handler, Image image, IntPtr data, int scanWidth)
            : base(image, data, scanWidth, 32, handler, false)
        {
            this.handler = handler;
        }

        public override int TranslateArgbToData(int argb) => argb;

        public override int TranslateDataToArgb(int bitmapData) => bitmapData;

        public override Color GetPixel(int x, int y) => handler.GetPixel(x, y);

        public override void SetPixel(int x, int y, Color color) => handler.SetPixel(x, y, color);

        protected override void Dispose(bool disposing)
        {
            handler.Unlock(this);
            base.Dispose(disposing);
        }
    }

    public class IconHandler : Forms.WidgetHandlerBase<Icon>, Icon.IHandler
    {
        IconFrame[] frames = new IconFrame[0];

        /// <summary>The icon file's bytes as given; they are not decoded.</summary>
        public byte[] Data { get; private set; } = new byte[0];

        public Size Size { get; private set; } = new Size(32, 32);

        public IEnumerable<IconFrame> Frames => frames;

        public void Create(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Data = memory.ToArray();
            }
            // An .ico names the first image's size in its directory (0 means 256).
            if (Data.Length >= 22 && Data[0] == 0 && Data[2] == 1 && Data[3] == 0)
                Size = new Size(Data[6] == 0 ? 256 : Data[6], Data[7] == 0 ? 256 : Data[7]);
        }

        public void Create(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                Create(stream);
        }

        public void Create(IEnumerable<IconFrame> frames)
        {
            this.frames = frames.ToArray();
            if (this.frames.Length > 0)
                Size = this.frames[0].PixelSize;
        }
    }

    static class Png
    {
        static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static void Write(Stream stream, int width, int height, int[] argb)
        {
            stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, width);
            WriteBigEndian(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(stream, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
                {
                    var row = new byte[1 + width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int pixel = argb[y * width + x];
                            row[1 + x * 4] = (byte)(pixel >> 16);
                            row[2 + x * 4] = (byte)(pixel >> 8);
                            row[3 + x * 4] = (byte)pixel;
                            row[4 + x * 4] = (byte)(pixel >> 24);
                        }
                        zlib.Write(row, 0, row.Length);
                    }
                }
                WriteChunk(stream, "IDAT", raw.ToArray());
            }
            WriteChunk(stream, "IEND", new byte[0]);
        }

        static void WriteBigEndian(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var bytes = new byte[12 + data.Length];
            WriteBigEndian(bytes, 0, data.Length);
            for (int i = 0; i < 4; i++)
                bytes[4 + i] = (byte)type[i];
            Array.Copy(data, 0, bytes, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
                crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            WriteBigEndian(bytes, 8 + data.Length, (int)~crc);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
