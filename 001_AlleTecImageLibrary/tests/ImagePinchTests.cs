/*
 * Builds a 40 by 30 patterned picture, runs ImagePinch on it with chosen selections and strengths,
 * and compares NewImage with the pattern or with other runs. The tests check that only pixels
 * inside the selection move, that Undo steps back one run at a time through five kept runs, that
 * Reset returns the starting picture, and that Radius shrinks the circle. A last test checks that
 * GCHelper.Collect disposes each IDisposable among its arguments.
 */
using System;
using System.Windows;
using Xunit;

namespace AlleTec.ImageLibrary.Tests
{
    public class ImagePinchTests
    {
        const int Width = 40;
        const int Height = 30;

        /// <summary>An opaque picture in which every pixel has its own colour, so a moved pixel shows.</summary>
        static int[] Pattern()
        {
            int[] pixels = new int[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Red is x*6 (at most 234) and green is y*8 (at most 232), so each (x, y) pair
                    // gets its own colour with full alpha; unchecked lets 0xff000000 become a
                    // negative int.
                    pixels[y * Width + x] = unchecked((int)0xff000000) | (x * 6 << 16) | (y * 8 << 8) | ((x * y) & 0xff);
                }
            }
            return pixels;
        }

        static int[] Pinched(double strength, Rect bounds)
        {
            // Each call starts from a fresh pattern, so separate calls do not affect each other.
            ImagePinch pinch = new ImagePinch(Pattern(), Height, Width);
            pinch.Run(new ImagePinchParams(0, strength, 1), bounds);
            return pinch.NewImage;
        }

        static int[] Copy(ImagePinch pinch)
        {
            // The clone stays fixed even if later runs write into the array NewImage returns.
            return (int[])pinch.NewImage.Clone();
        }

        [Fact]
        public void PinchMovesPixelsInsideTheEllipseOnly()
        {
            int[] before = Pattern();
            Rect bounds = new Rect(8, 6, 21, 17);
            int[] pinched = Pinched(0.5, bounds);
            int[] bulged = Pinched(-0.5, bounds);

            int changedInside = 0;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int i = y * Width + x;
                    // Rect(8, 6, 21, 17) has Right 29 and Bottom 23, so pixels outside columns 8
                    // to 28 and rows 6 to 22 must stay the same for both signs.
                    if (x < bounds.Left || x >= bounds.Right || y < bounds.Top || y >= bounds.Bottom)
                    {
                        Assert.Equal(before[i], pinched[i]);
                        Assert.Equal(before[i], bulged[i]);
                    }
                    else if (pinched[i] != before[i])
                    {
                        changedInside++;
                    }
                }
            }
            Assert.True(changedInside > 0);
            // A negative strength must also move pixels and must give a different picture from the
            // positive one.
            Assert.NotEqual(before, bulged);
            Assert.NotEqual(pinched, bulged);
        }

        [Fact]
        public void UndoStepsBackOneRunAtATimeUpToTheHistoryLimit()
        {
            int[] before = Pattern();
            ImagePinch pinch = new ImagePinch(Pattern(), Height, Width);
            pinch.Run(new ImagePinchParams(0, 0.5, 1), new Rect(4, 4, 20, 20));
            int[] afterFirst = Copy(pinch);
            pinch.Run(new ImagePinchParams(0, -0.4, 1), new Rect(12, 6, 22, 18));
            Assert.NotEqual(afterFirst, pinch.NewImage);

            pinch.Undo();
            Assert.Equal(afterFirst, pinch.NewImage);
            pinch.Undo();
            // Two undos after two runs bring back the untouched pattern.
            Assert.Equal(before, pinch.NewImage);

            // Only the first of these six runs is saved, as the run that should survive six undos.
            for (int run = 0; run < 6; run++)
            {
                pinch.Run(new ImagePinchParams(0, 0.5, 1), new Rect(2 + 3 * run, 3 + run, 16, 16));
                if (run == 0)
                {
                    afterFirst = Copy(pinch);
                }
            }
            for (int undo = 0; undo < 6; undo++)
            {
                pinch.Undo();
            }
            Assert.Equal(afterFirst, pinch.NewImage);
            // This fails if the oldest run had been undone too.
            Assert.NotEqual(before, pinch.NewImage);
        }

        [Fact]
        public void ResetGivesThePictureBeforeTheFirstRun()
        {
            int[] before = Pattern();
            ImagePinch pinch = new ImagePinch(Pattern(), Height, Width);
            // Reset before any run leaves the pattern as it is.
            pinch.Reset();
            Assert.Equal(before, pinch.NewImage);

            for (int run = 0; run < 7; run++)
            {
                pinch.Run(new ImagePinchParams(0, run % 2 == 0 ? 0.5 : -0.5, 1), new Rect(run * 3, run * 2, 18, 14));
            }
            pinch.Reset();
            Assert.Equal(before, pinch.NewImage);
            // An Undo right after Reset still gives the starting picture.
            pinch.Undo();
            Assert.Equal(before, pinch.NewImage);

            // Six runs and six undos leave the first run in the picture, as only five are kept.
            for (int run = 0; run < 6; run++)
            {
                pinch.Run(new ImagePinchParams(0, 0.5, 1), new Rect(run * 4, run * 2, 16, 16));
            }
            for (int undo = 0; undo < 6; undo++)
            {
                pinch.Undo();
            }
            // A run after the undos, and then Reset, must still give the pattern even though the
            // oldest history entry was dropped.
            pinch.Run(new ImagePinchParams(0, -0.5, 1), new Rect(10, 8, 16, 16));
            pinch.Reset();
            Assert.Equal(before, pinch.NewImage);
        }

        [Fact]
        public void RadiusScalesTheCircleAndItsEdgeMeetsTheUntouchedArea()
        {
            // A Radius of 0.25 halves the circle, so the pinch is the one of a selection half as wide.
            ImagePinch pinch = new ImagePinch(Pattern(), Height, Width);
            // Both selections share the centre (15.5, 15.5): 5 + 21/2 and 10 + 11/2.
            pinch.Run(new ImagePinchParams(0, 0.5, 0.25), new Rect(5, 5, 21, 21));
            Assert.Equal(Pinched(0.5, new Rect(10, 10, 11, 11)), pinch.NewImage);
        }

        [Fact]
        public void SelectionPastTheEdgesIsUndoneExactly()
        {
            int[] before = Pattern();
            ImagePinch pinch = new ImagePinch(Pattern(), Height, Width);
            // The first selection reaches past the top and left edges; the second runs to (50,
            // 37), past the right and bottom edges at 40 and 30.
            pinch.Run(new ImagePinchParams(0, 0.5, 1), new Rect(-9, -7, 24, 20));
            pinch.Run(new ImagePinchParams(0, -0.5, 1), new Rect(28, 19, 22, 18));
            Assert.NotEqual(before, pinch.NewImage);

            pinch.Undo();
            pinch.Undo();
            Assert.Equal(before, pinch.NewImage);
        }

        /// <summary>
        /// Records whether Dispose was called, so the test can check it.
        /// </summary>
        class Disposable : IDisposable
        {
            public bool Disposed;

            public void Dispose()
            {
                Disposed = true;
            }
        }

        [Fact]
        public void CollectDisposesEachDisposableArgument()
        {
            Disposable first = new Disposable();
            Disposable second = new Disposable();

            // A null and an int array sit among the arguments; only the two Disposable objects are
            // checked.
            GCHelper.Collect(first, null, new int[3], second);

            Assert.True(first.Disposed);
            Assert.True(second.Disposed);
        }
    }
}
