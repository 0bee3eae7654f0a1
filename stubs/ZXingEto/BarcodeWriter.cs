// Stand-in for ZXing.Net's Eto.Forms binding (not served here): a BarcodeWriter whose Write
// returns an Eto bitmap. The encoding is ZXing.Net's; each module becomes a black or white pixel.
using Eto.Drawing;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Eto.Forms
{
    public class BarcodeWriter : BarcodeWriter<Bitmap>
    {
        public BarcodeWriter()
        {
            Renderer = new BitmapRenderer();
        }
    }

    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
        {
            return Render(matrix, format, content, null);
        }

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            var bitmap = new Bitmap(matrix.Width, matrix.Height, PixelFormat.Format32bppRgb);
            using (var data = bitmap.Lock())
            {
                for (int y = 0; y < matrix.Height; y++)
                {
                    for (int x = 0; x < matrix.Width; x++)
                        data.SetPixel(x, y, matrix[x, y] ? Colors.Black : Colors.White);
                }
            }
            return bitmap;
        }
    }
}
