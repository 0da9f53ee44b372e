/*
 * Distorts a rectangle of a packed-ARGB pixel array by inverse mapping: for each destination pixel
 * inside the selection's ellipse, a source position is computed and its colour copied, so no holes
 * appear. Run clones the canvas, stores the untouched selection in History and derives the
 * selection's center, axis scales and radius into fields. WhirlPinch then reads from original and
 * writes into canvas. Afterwards original points at canvas, so each later Run, Undo and Reset
 * builds on the current result.
 */
using System;
using System.Windows;

namespace AlleTec.ImageLibrary
{
    /// <summary>
    /// Values for one distortion: Pinch sets the strength and sign of the displacement, and Radius
    /// multiplies the squared radius of the affected circle.
    /// </summary>
    public struct ImagePinchParams
    {
        private double _whirl;
        private double _pinch;
        private double _radius;
        

        public double Whirl
        {
            get { return _whirl; }
        }

        public double Pinch
        {
            get { return _pinch; }
        }

        public double Radius
        {
            get { return _radius; }
        }

        public ImagePinchParams(double Whirl, double Pinch, double Radius)
        {
            _whirl= Whirl;
            _pinch= Pinch;
            _radius= Radius;
        }
    }

    public class ImagePinch
    {
        /// <summary>Canvas for paint operations.</summary>
        public int[] canvas;
        /// <summary>
        /// Source pixels that PopulatePixel samples; during a Run this is a different array from
        /// canvas, so writes never feed back into later reads.
        /// </summary>
        private int[] original;

        private int sel_x1;
        private int sel_y1;
        private int sel_x2;
        private int sel_y2;
        private int sel_width;
        private int sel_height;

        /// <summary>
        /// Selection center in image coordinates at pixel centers: columns 10 to 29 give cen_x
        /// 19.5.
        /// </summary>
        double cen_x;
        double cen_y;

        /// <summary>Horizontal scale</summary>
        double scale_x;

        /// <summary>Vertical scale</summary>
        double scale_y;

        /// <summary>Pinch/Whirl distance</summary>
        double radius;

        /// <summary>Radius squared</summary>
        double radius2;

        private int _imageWidth;
        private int _imageHeight;

        private History _history = new History();

       
        /// <summary>
        /// Both fields start as the very array passed in; Run clones before writing. Note that
        /// height comes before width in the parameter list.
        /// </summary>
        public ImagePinch(int[] bitmap, int ImageHeight, int ImageWidth)
        {
            _imageWidth = ImageWidth;
            _imageHeight = ImageHeight;
            original = bitmap;
            canvas = bitmap;
        }

        public int[] NewImage
        {
            get { return canvas; }
        }

        public void Undo()
        {
            _history.PerformUndo(canvas, _imageWidth, _imageHeight);
        }
        /// <summary>
        /// Does nothing if no snapshot was ever taken, since GetOriginalImage then returns null.
        /// Otherwise the history entries are dropped too, so Undo has nothing left to revert.
        /// </summary>
        public void Reset()
        {

            int[] origCopy= _history.GetOriginalImage();
            
            if (origCopy != null)
            {
                GCHelper.Collect(canvas);
                GCHelper.Collect(original);

                canvas = origCopy;
                original = canvas;
            }
        }

        public void Run(ImagePinchParams param, Rect bounds)
        {

            double cx;
            double cy;

            if (canvas == null)
            {
                canvas = (int[])original.Clone();
            }
            else
            {

                // Writing into a fresh copy keeps original, which is the same array after the
                // constructor or a previous Run, unchanged while WhirlPinch still samples from it.
                int[] tmp = canvas;
                canvas = (int[])canvas.Clone();
                GCHelper.Collect(tmp);
            }


            // Taken from the copy before any distortion, so Undo restores the pre-Run pixels of
            // the selection.
            _history.CreateSnapshot(canvas, _imageWidth, _imageHeight, bounds);



            sel_x1 = (int)bounds.X;
            sel_x2 = (int)bounds.Right;

            sel_y1 = (int)bounds.Y;
            sel_y2 = (int)bounds.Bottom;

            sel_width = (int)bounds.Width;
            sel_height = (int)bounds.Height;

            // Recomputes the far edges from the truncated origin and size rather than the
            // truncated Right and Bottom: X 10.6 with Width 20.7 gives sel_x2 30, where Right
            // would give 31.
            sel_x2 = sel_x1 + sel_width;
            sel_y2 = sel_y1 + sel_height;

            cen_x = (sel_x1 + sel_x2 - 1) / 2.0;
            cen_y = (sel_y1 + sel_y2 - 1) / 2.0;

            // Half-extents of the selection: 101 by 51 pixels gives cx 50 and cy 25.
            cx = (sel_width - 1) / 2.0;
            cy = (sel_height - 1) / 2.0;

            // The shorter axis is stretched so the ellipse inside the selection becomes a circle
            // of radius max(cx, cy). With cx 50 and cy 25, scale_y is 2, so the top pixel of the
            // center column lies at distance 50.
            if (cx < cy)
            {
                scale_x = cy / cx;
                scale_y = 1.0f;
            }
            else if (cx > cy)
            {
                scale_x = 1.0f;
                scale_y = cx / cy;
            }
            else
            {
                scale_x = 1.0f;
                scale_y = 1.0f;
            }

            radius = Math.Max(cx, cy);

            WhirlPinch(param);


            // original now aliases canvas, so the next Run clones the edited image and Undo's
            // in-place writes are seen by both.
            GCHelper.Collect(original);
            original = canvas;
        }


        /// <summary>
        /// Coordinates are clamped to the nearest edge pixel, so samples that fall outside the
        /// image repeat the border colour.
        /// </summary>
        private void PopulatePixel(int x, int y, byte[] pixel)
        {

            if (x < 0)
            {
                x = 0;
            }

            if (y < 0)
            {
                y = 0;
            }

            if (x >= _imageWidth)
            {
                x = _imageWidth - 1;
            }

            if (y >= _imageHeight)
            {
                y = _imageHeight - 1;
            }

            // Still out of range only when the image has zero width or height; the pixel buffer is
            // then left as it was.
            if (x < 0 || y < 0 || x >= _imageWidth || y >= _imageHeight)
            {
                return;
            }
            // Unpacks red, green and blue into three bytes; alpha is dropped here and written back
            // as opaque by SetPixel.
            int data = original[y * _imageWidth + x];
            pixel[0] = (byte)((data & 0x00ff0000) >> 16);
            pixel[1] = (byte)((data & 0x0000ff00) >> 8);
            pixel[2] = (byte)(data & 0x000000ff);
        }

        private void SetPixel(int x, int y, byte[] pixel)
        {
            // Pixels outside the image are skipped, which lets a selection reach past the border.
            if (x >= _imageWidth || y >= _imageHeight || x < 0 || y < 0)
            {
                return;
            }
            int data = (unchecked((int)0xff000000) | ((0x000000ff & pixel[0]) << 16) | ((0x000000ff & pixel[1]) << 8) | (0x000000ff & pixel[2]));

            canvas[y * _imageWidth + x] = data;
        }

        // Whirl & Pinch transformation

        private void WhirlPinch(ImagePinchParams param)
        {
            int x;
            int x2;

            double x_undistorted;
            double y_undistorted;

            double whirl_rad;

            double x_displace;
            double y_displace;

            int y;
            int y2;


            whirl_rad = param.Whirl * 3.1456 / 180.0;

            // Compared with squared distances, so a Radius of 4 doubles the affected radius.
            radius2 = radius * radius * param.Radius;



            // One three-byte buffer per selection column, for the upper row (in_pixel) and for the
            // mirrored lower row (out_pixel). The buffers are refilled on each pass of y.
            byte[][] in_pixel = new byte[sel_width][];
            byte[][] out_pixel = new byte[sel_width][];

            for (x = sel_x1; x < sel_x2; x++)
            {
                in_pixel[x - sel_x1] = new byte[3];
                out_pixel[x - sel_x1] = new byte[3];
            }


            // Rows are taken in pairs from the top and bottom toward the middle. The lower pixel
            // (x2, y2) is (x, y) reflected through the center, and the distortion depends only on
            // the offset from the center. Its source is therefore the reflection of the one
            // computed for (x, y), so one call serves both pixels.
            for (y = sel_y1, y2 = sel_y2 - 1; y <= (sel_y1 + sel_y2) / 2; y++, y2--)
            {
                for (x = sel_x1, x2 = sel_x2 - 1; x < sel_x2; x++, x2--)
                {
                    if (calc_undistorted_coords(x, y, whirl_rad, param.Pinch, param.Radius, out x_undistorted, out y_undistorted))
                    {

                        int xud_ri;
                        int yud_ri;

                        // Rounds fractional values toward negative infinity before sampling: 2.7
                        // becomes 2 and -0.3 becomes -1.
                        xud_ri = (x_undistorted >= 0) ? ((int)x_undistorted) : ((int)(-x_undistorted) + 1) * -1;
                        yud_ri = (y_undistorted >= 0) ? ((int)y_undistorted) : ((int)(-y_undistorted) + 1) * -1;

                        PopulatePixel(xud_ri, yud_ri, in_pixel[x - sel_x1]);



                        x_displace = cen_x + (cen_x - x_undistorted);
                        y_displace = cen_y + (cen_y - y_undistorted);

                        xud_ri = (x_displace >= 0) ? ((int)x_displace) : ((int)(-x_displace) + 1) * -1;
                        yud_ri = (y_displace >= 0) ? ((int)y_displace) : ((int)(-y_displace) + 1) * -1;

                        PopulatePixel(xud_ri, yud_ri, out_pixel[x2 - sel_x1]);

                    }
                    else
                    {
                        // Outside the circle, the pixel and its mirror keep their own colours.
                        PopulatePixel(x, y, in_pixel[x - sel_x1]);
                        PopulatePixel(sel_x2 - 1 - (x - sel_x1), sel_y2 - 1 - (y - sel_y1), out_pixel[x2 - sel_x1]);

                    }
                }

                // Writes the finished upper and lower rows; rows near the middle can be written
                // from both sides with the same values.
                for (int i = 0; i < in_pixel.Length; i++)
                {

                    SetPixel(sel_x1 + i, y, in_pixel[i]);
                    SetPixel(sel_x1 + i, y2, out_pixel[i]);

                }

            }

        }

        /// <summary>
        /// Computes undistorted coordinates
        ///  from distorted coordinates
        ///  given the pinch parameter in
        ///  addition to the pinch radius
        /// 
        ///  
        /// This is inverse because for a given distorted point
        ///  you return the undistorted co-ordinates at that
        ///  location in the original source image
        /// </summary>
        /// <param name="wx">Distorted x-coordinate</param>
        /// <param name="wy">Distorted y-coordinate</param>
        /// <param name="whirl">Angle</param>
        /// <param name="pinch">Pinch scaler</param>
        /// <param name="pinchRadius">Scaler factor for radius of pinch distortion</param>
        /// <param name="x">Undistorted Coordinates on original source image</param>
        /// <param name="y">Undistorted Coordinates on original source image</param>
        private bool calc_undistorted_coords(double wx, double wy,
            double whirl, double pinch, double pinchRadius,
            out double x, out double y)
        {
            // Works in the scaled space where the selection's ellipse is a circle, then divides
            // the scales back out.
            bool inside;
            double dx;
            double dy;


            dx = (wx - cen_x) * scale_x;
            dy = (wy - cen_y) * scale_y;

            // Squared distance, matching radius2.
            double distance = dx * dx + dy * dy;

		if (inside = (distance < radius2))
        {
		    double f, d;
		    // Example: with Pinch 0.5 and Radius 1, a pixel at half the radius gets f 0.25 and d =
		    // 1 + 0.5 × 0.75², about 1.28. It samples 28 % farther out, drawing content toward the
		    // center; a negative Pinch samples closer in. Radius is already in radius2, so d is 1
		    // at the circle's edge, and the border meets the untouched area.
		    f = distance / radius2;
		    double fOld = 1 - f;
		    d = 1.0f + pinch * fOld*fOld;
		    dx = dx*d;
		    dy = dy*d;

		    x = dx/scale_x+cen_x;
		    y = dy/scale_y+cen_y;
	    }
        else
        {
            // Outside the circle the pixel maps to itself and false is returned.
            x = wx;
            y = wy;
        }
            return inside;

        }
    }
}
