/*
 * Adapts a desktop board window to IBoardWindow as the "desktop" type, mapping mode names and
 * optional config values onto its ink, selection and transparency helpers. The recognition and
 * eraser modes are created once with the window and reused on every switch. _useInkRecognization,
 * which SetConfig sets, decides which pen a later "pen" switch chooses. Image capture and windowed
 * placement are refused with exceptions.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Sytazo.Paint.DesktopMode;
using Sytazo.Paint.Framework;
using Sytazo.Paint.Framework.Settings;
using Sytazo.Paint.Inks;
using Sytazo.Paint.Settings;
using Sytazo.Paint.Shell;

namespace BoardService.Desktop
{
    class DesktopWindow : DesktopBoardWindow, IBoardWindow
    {
        bool _useInkRecognization;
        InkRecognizationMode _inkRecognizationMode = new InkRecognizationMode();
        EraserModeWithTextElementErasing _eraserMode = new EraserModeWithTextElementErasing();
        public DesktopWindow(string id)
        {
            ID = id;
            InkBoard.ContentFitting = FittingMode.Fill;
            Handle = new WindowInteropHelper(this).EnsureHandle();
            // The eraser gesture creates its own eraser mode each time, separate from the
            // _eraserMode field that SwitchMode uses.
            InkBoard.GetSettings<EraserGestureSettings>()!.OnCreateEraserMode = () => new EraserModeWithTextElementErasing();
        }

        public string ID { get; }
        public string Type => "desktop";
        public nint Handle { get; }

        public void SetConfig(ConfigObj config)
        {
            if (config.PenThickness != default)
            {
                this.SetInkThickness(config.PenThickness.Value);
            }
            if (config.PenColor != default)
            {
                this.SetInkColor(config.PenColor);
            }
            if (config.UseInkRecognization != default)
            {
                _useInkRecognization = config.UseInkRecognization.Value;
                // The pen is swapped only while a pen mode is active, so a board in eraser or
                // selection mode keeps its mode until the next pen switch.
                if (InkBoard.Mode is IPenMode)
                {
                    if (_useInkRecognization)
                    {
                        InkBoard.Mode = _inkRecognizationMode;
                    }
                    else
                    {
                        this.GotoInk();
                    }
                }
            }
            if (config.TopMost != default)
            {
                this.Topmost = config.TopMost.Value;
            }
        }

        public bool SwitchMode(string mode)
        {
            if (mode == "pen")
            {
                if (_useInkRecognization)
                {
                    InkBoard.Mode = _inkRecognizationMode;
                    // The recognition and eraser modes are paired with
                    // SetTransparentNotHitThrough, plain ink uses GotoInk, and "transparency" uses
                    // GotoSelect. Any other name returns false.
                    this.SetTransparentNotHitThrough();
                }
                else
                {
                    this.GotoInk();
                }
                return true;
            }
            else if (mode == "eraser")
            {
                InkBoard.Mode = _eraserMode;
                this.SetTransparentNotHitThrough();
                return true;
            }
            else if (mode == "transparency")
            {
                this.GotoSelect();
                return true;
            }
            return false;
        }

        public void TakeImage(string path)
        {
            throw new NotSupportedException("Taking images is not supported in desktop mode.");
        }

        public new void UpdateWindowPosition(Point? point = null, Size? size = null, bool? windowed = false)
        {
            // Only an explicit true is rejected. Null and false both fall through to the base
            // placement, which takes no windowed argument.
            if (windowed == true)
            {
                throw new ArgumentException("Windowed is not supported in destkop mode.");
            }
            base.UpdateWindowPosition(point, size);
        }

        Board IBoardWindow.InkBoard => InkBoard;

        void IBoardWindow.Show() => base.Show();

        void IBoardWindow.Hide() => base.Hide();

        void IBoardWindow.Close() => base.Close();

        void IBoardWindow.Undo() => base.Undo();

        void IBoardWindow.Redo() => base.Redo();

        void IBoardWindow.ClearSlides() => base.ClearSlides();

        void IBoardWindow.GoToSlide(int pageNum) => base.GoToSlide(pageNum);
    }
}
