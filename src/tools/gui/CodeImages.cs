/*
 * Renders text as a square Data Matrix code on a size-by-size white bitmap, drawing each dark
 * module as a solid black cell.
 */
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;

namespace ImageToolStudio
{
    public static class CodeImages
    {
        public static Bitmap DataMatrix(string text, int size)
        {
            var writer = new BarcodeWriter {
                Format = BarcodeFormat.DATA_MATRIX,
                Options = new DatamatrixEncodingOptions {
                    Width = 1, Height = 1, Margin = 0,
                    SymbolShape = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE,
                    DefaultEncodation = ZXing.Datamatrix.Encoder.Encodation.ASCII
                }
            };
            using (Bitmap raw = writer.Write(text))
            {
                // Uses whole-pixel cells and leaves room for at least two blank cells on each
                // side; for size 100 and a 10-pixel raw code, cell is 7 and the code spans 70
                // pixels.
                int cell = size / (raw.Width + 4);
                if (cell < 1) throw new System.ArgumentException("Code image is too small.");
                Bitmap result = new Bitmap(size, size);
                // Centres the code, so in the 100-pixel example left is 15.
                int left = (size - raw.Width * cell) / 2;
                int top = (size - raw.Height * cell) / 2;
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < raw.Height; y++)
                        for (int x = 0; x < raw.Width; x++)
                            if (raw.GetPixel(x, y).R < 128)
                                g.FillRectangle(Brushes.Black, left + x * cell, top + y * cell, cell, cell);
                }
                // The caller must dispose the returned bitmap, while raw is disposed here.
                return result;
            }
        }
    }
}
