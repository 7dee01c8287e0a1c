/*
 * Defines what the HTTP service needs from a board window: its ID, type, native handle, ink board
 * and commands. The default methods build on members that implementers supply. UpdatePosition
 * turns device-pixel input into WPF units and then calls UpdateWindowPosition. ClearInks, Undo and
 * Redo act directly on InkBoard. Program runs these commands on the UI dispatcher.
 */
using Sytazo.Paint.Framework;
using Sytazo.Paint.Inks;
using Sytazo.Paint.Shell;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BoardService
{
    interface IBoardWindow
    {
        public string ID { get; }
        public string Type { get; }
        public IntPtr Handle { get; }
        public Board InkBoard { get; }

        public void SetConfig(ConfigObj config);
        public void UpdateWindowPosition(Point? point = null, Size? size = null, bool? windowed = false);
        /// <summary>
        /// Throws if Handle has no HwndSource. TransformFromDevice maps pixels to
        /// device-independent units, so at 150% scaling x=300 becomes 200. Width and height go
        /// through the same matrix as a point so they are scaled the same way. Each pair is used
        /// only when both of its values are given.
        /// </summary>
        public void UpdatePosition(int? x, int? y, int? width, int? height, bool? windowed)
        {
            var source = HwndSource.FromHwnd(Handle);
            if (source == null)
            {
                throw new Exception($"HwndSource is null from {Handle}");
            }
            Matrix transform = source.CompositionTarget.TransformFromDevice;
            Point? point = null;
            Size? size = null;
            if (x is { } xv && y is { } yv)
            {
                point = transform.Transform(new Point(xv, yv));
            }
            if (width is { } wv && height is { } hv)
            {
                var p = transform.Transform(new Point(wv, hv));
                size = new Size(p.X, p.Y);
            }
            // When no position, no size and no windowed=true is given, UpdateWindowPosition is not
            // called at all.
            if (point is { } || size is { } || windowed is true)
            {
                UpdateWindowPosition(point, size, windowed);
            }
        }
        public void Show();
        public void Hide();
        public void Close();
        public bool SwitchMode(string mode);
        /// <summary>
        /// Only the current slide is affected, and only its Ink and TextBlockElement items are
        /// removed.
        /// </summary>
        public void ClearInks()
        {
            InkBoard.CurrentSlide.RemoveAll<Ink>();
            InkBoard.CurrentSlide.RemoveAll<TextBlockElement>();
        }
        /// <summary>
        /// Steps back one action through the board's undo provider. Redo below steps forward one.
        /// </summary>
        public void Undo()
        {
            InkBoard.UndoRedoProvider.Undo(1);
        }
        public void Redo()
        {
            InkBoard.UndoRedoProvider.Redo(1);
        }
        public void ClearSlides();
        public void GoToSlide(int pageNum);
        public void TakeImage(string path);
    }
}
