/*
 * Keeps a bounded undo history of edited rectangles. UndoEntry copies the part of a selection
 * inside the image into its own array and can write it back at the same place. History adds one
 * entry per edit, drops the oldest beyond HistoryEntryCount and reverts the newest on undo. It
 * also holds a full copy of the image, taken before the first edit.
 */
using System.Collections.Generic;
using System.Windows;

namespace AlleTec.ImageLibrary
{
    public class UndoEntry
    {
        int[] _pixels;
        Rect _bounds;
        int _selectionHeight;
        int _selectionWidth;
        /// <summary>
        /// Row stride used by ApplyUndoEntryToImage, which reads this rather than its width
        /// argument.
        /// </summary>
        int _originalWidth;

        public int[] Pixels
        {
            get { return _pixels; }
            set { _pixels = value; }
        }

        public Rect Bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        public UndoEntry(int[] OriginalPixels, int OriginalWidth, int OriginalHeight, Rect Bounds)
        {
            _selectionHeight = (int)Bounds.Height;
            _selectionWidth = (int)Bounds.Width;

            _originalWidth = OriginalWidth;

            int X = (int)Bounds.X;
            int Y = (int)Bounds.Y;

            // Clips the rectangle to the image: X -5 with width 20 keeps 15 columns starting at 0.
            // Bounds is a struct copy, so the stored bounds carry the clipped origin.
            if (X < 0)
            {
                _selectionWidth += X;
                X = 0;
                Bounds.X = X;
            }

            if (Y < 0)
            {
                _selectionHeight += Y;
                Y = 0;
                Bounds.Y = Y;
            }
            // X 90 with width 20 in a 100-pixel-wide image keeps 10 columns.
            if (X + _selectionWidth >= OriginalWidth)
            {
                _selectionWidth = OriginalWidth - X;
            }
            if (Y + _selectionHeight >= OriginalHeight)
            {
                _selectionHeight = OriginalHeight - Y;
            }


            _pixels = new int[_selectionHeight * _selectionWidth];
            _bounds = Bounds;
           

            // Copies row by row from the image's stride into a tightly packed array of the clipped
            // width.
            for (int y = 0; y < _selectionHeight; y++)
            {
                for (int x = 0; x < _selectionWidth; x++)
                {
                    _pixels[y * _selectionWidth + x] = OriginalPixels[(Y + y) * OriginalWidth + x + X];
                }
            }
        }

        public void ApplyUndoEntryToImage(int[] OriginalPixels, int OriginalWidth, int OriginalHeight)
        {
            int X;
            int Y;

            X = (int)Bounds.X;
            Y = (int)Bounds.Y;

            for (int y = 0; y < _selectionHeight; y++)
            {
                for (int x = 0; x < _selectionWidth; x++)
                {
                    OriginalPixels[(Y + y) * _originalWidth + x + X] = _pixels[y * _selectionWidth + x];
                }
            }
        }
    }

    public class History
    {
        private List<UndoEntry> _historyList= new List<UndoEntry>();
        private int _historyEntryCount= 5;
        private int[] _originalPixels;

        public int HistoryEntryCount
        {
            get { return _historyEntryCount; }
            set { _historyEntryCount = value; }
        }
        public void CreateSnapshot(int[] OriginalPixels, int OriginalWidth, int OriginalHeight, Rect Bounds)
        {

            // The full copy is taken once, before the first edit, so Reset still reaches it after
            // entries have been dropped at the limit or undone.
            if (_originalPixels == null)
            {
                _originalPixels = (int[])OriginalPixels.Clone();
            }

            // At the limit the oldest entries are dropped, and their pixels can no longer be
            // restored by undo.
            while (_historyList.Count > 0 && _historyList.Count >= _historyEntryCount)
            {
                _historyList.RemoveAt(0);
            }

            _historyList.Add(new UndoEntry(OriginalPixels, OriginalWidth, OriginalHeight, Bounds));
        }
            

        public void PerformUndo(int[] OriginalPixels, int OriginalWidth, int OriginalHeight)
        {
            if (_historyList.Count == 0)
            {
                return;
            }

            // The newest entry is applied and then removed, so repeated calls walk back one edit
            // at a time.
            UndoEntry undo= _historyList[_historyList.Count -1];
            undo.ApplyUndoEntryToImage(OriginalPixels, OriginalWidth, OriginalHeight);
            _historyList.Remove(undo);
        }

        public int[] GetOriginalImage()
        {
            // Clearing the entries leaves Undo nothing to revert past the reset.
            _historyList.Clear();

            return _originalPixels;
        }
    }
}
