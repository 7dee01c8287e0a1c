// Stand-in for the ink framework (Sytazo.Paint.DesktopMode): a borderless, transparent window
// that lays a board over the desktop.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Sytazo.Paint.Framework;
using Sytazo.Paint.Inks;
using Sytazo.Paint.Settings;
using Sytazo.Windows.Media;
using Sytazo.Windows.Shell;

namespace Sytazo.Paint.DesktopMode
{
    public class DesktopBoardWindow : Window
    {
        public DesktopBoardWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            Background = Brushes.Transparent;
            Content = InkBoard;
            UpdateWindowPosition();
        }

        public Board InkBoard { get; } = new Board();

        internal SoftPenInputFromBoardWritingMode PenMode { get; } = new SoftPenInputFromBoardWritingMode();

        public void Undo() => InkBoard.UndoRedoProvider.Undo(1);

        public void Redo() => InkBoard.UndoRedoProvider.Redo(1);

        public void ClearSlides() => InkBoard.Clear(new Slide());

        /// <summary>
        /// Going past the last slide first adds blank slides up to that index.
        /// </summary>
        public void GoToSlide(int index)
        {
            while (InkBoard.Slides.Count <= index)
            {
                InkBoard.Insert(new List<Slide> { new Slide() });
            }
            InkBoard.GoTo(index);
        }

        /// <summary>
        /// Places the window at the given point and size; with neither, it covers its screen.
        /// </summary>
        public void UpdateWindowPosition(Point? point = null, Size? size = null)
        {
            if (point is null && size is null)
            {
                FullScreenHelper.StartFullScreen(this);
                return;
            }
            FullScreenHelper.EndFullScreen(this);
            if (point is { } p)
            {
                Left = p.X;
                Top = p.Y;
            }
            if (size is { } s)
            {
                Width = s.Width;
                Height = s.Height;
            }
        }
    }

    public static class DesktopBoardWindowExtensions
    {
        /// <summary>
        /// A layered window lets input through where it is fully transparent; this nearly
        /// transparent background keeps input in the window.
        /// </summary>
        static readonly Brush _hitTestBackground = BrushCreator.GetOrCreate("#01000000");

        public static void SetInkThickness(this DesktopBoardWindow window, double thickness) =>
            window.InkBoard.GetSettings<InkBoardSettings>()!.InkThickness = thickness;

        public static void SetInkColor(this DesktopBoardWindow window, string color) =>
            window.InkBoard.GetSettings<InkBoardSettings>()!.InkColor = (Color)ColorConverter.ConvertFromString(color);

        public static void GotoInk(this DesktopBoardWindow window)
        {
            window.InkBoard.Mode = window.PenMode;
            window.SetTransparentNotHitThrough();
        }

        public static void GotoSelect(this DesktopBoardWindow window) => window.Background = Brushes.Transparent;

        public static void SetTransparentNotHitThrough(this DesktopBoardWindow window) => window.Background = _hitTestBackground;
    }
}
