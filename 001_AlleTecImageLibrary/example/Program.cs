/*
 * The library's command-line example: does the phone app's part on a picture file. It loads IN into
 * a packed-ARGB array laid out as WriteableBitmap.Pixels, applies the pinch, undo and reset steps in
 * order through ImagePinch as ImagePage does, and writes the result to OUT as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace AlleTec.ImageLibrary.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // IN and OUT are both needed, so fewer than two arguments prints the usage and exits
            // with 1.
            if (args.Length < 2)
            {
                return Usage();
            }

            int width;
            int height;
            int[] pixels;
            // A 32-bit row is always a multiple of four bytes, so the locked rows lie back to back
            // and one copy of width*height ints fills the array row by row.
            using (Bitmap picture = new Bitmap(args[0]))
            {
                width = picture.Width;
                height = picture.Height;
                pixels = new int[width * height];
                CopyPixels(picture, ImageLockMode.ReadOnly, data => Marshal.Copy(data.Scan0, pixels, 0, pixels.Length));
            }

            // The constructor takes the height before the width.
            ImagePinch pinch = new ImagePinch(pixels, height, width);
            // Holds the five numbers after pinch, in the order X, Y, WIDTH, HEIGHT, STRENGTH.
            double[] numbers = new double[5];
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "undo")
                {
                    pinch.Undo();
                }
                else if (args[i] == "reset")
                {
                    pinch.Reset();
                }
                else if (args[i] == "pinch" && i + numbers.Length < args.Length && ReadNumbers(args, i + 1, numbers))
                {
                    // The guard above needs five more arguments after pinch: with 8 arguments and
                    // pinch at index 2, 2+5 < 8 holds and args[3] to args[7] are read.
                    pinch.Run(new ImagePinchParams(0, numbers[4], 1), new Rect(numbers[0], numbers[1], numbers[2], numbers[3]));
                    // Skips the five numbers, so the loop goes on at the next word.
                    i += numbers.Length;
                }
                else
                {
                    // An unknown word, a pinch with too few numbers or a number that fails to
                    // parse stops the run, and nothing is saved.
                    return Usage();
                }
            }

            using (Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                // NewImage is written back as the same width*height ARGB ints that were read.
                CopyPixels(result, ImageLockMode.WriteOnly, data => Marshal.Copy(pinch.NewImage, 0, data.Scan0, pixels.Length));
                result.Save(args[1], ImageFormat.Png);
            }
            return 0;
        }

        static bool ReadNumbers(string[] args, int start, double[] numbers)
        {
            for (int n = 0; n < numbers.Length; n++)
            {
                // Invariant culture makes "0.5" parse the same on every locale; parsing stops at
                // the first bad number and returns false.
                if (!double.TryParse(args[start + n], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[n]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Hands the picture's pixels, locked as packed 32-bit ARGB, to copy.</summary>
        static void CopyPixels(Bitmap picture, ImageLockMode mode, Action<BitmapData> copy)
        {
            BitmapData data = picture.LockBits(new Rectangle(0, 0, picture.Width, picture.Height), mode, PixelFormat.Format32bppArgb);
            copy(data);
            picture.UnlockBits(data);
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: example IN OUT [pinch X Y WIDTH HEIGHT STRENGTH | undo | reset]...");
            return 1;
        }
    }
}
