/*
 * Hosts an ink board in a borderless WPF window that is hidden from the taskbar, and exposes it
 * through IBoardWindow as the "blackboard" type. The constructor builds the window template and
 * the board, and creates the handle up front so Handle is valid before the window is shown. Pen
 * and eraser modes come from a BlackboardModesProvider, which is disposed when the window starts
 * closing. The slide size is fixed once, by the first UpdateWindowPosition call; Loaded makes that
 * call itself if no caller has, and it also switches the board to independent location once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Sytazo.Paint.Features;
using Sytazo.Paint.Framework;
using Sytazo.Paint.Framework.Settings;
using Sytazo.Paint.Inks;
using Sytazo.Paint.Settings;
using Sytazo.Paint.Shell;
using Sytazo.Windows.Controls;
using Sytazo.Windows.Media;
using Sytazo.Windows.Shell;
using Color = System.Windows.Media.Color;

namespace BoardService.Blackboard
{
    class BlackboardWindow : SafeWindow, IBoardWindow
    {
        BlackboardModesProvider _modesProvider;
        public BlackboardWindow(string id)
        {
            _modesProvider = new BlackboardModesProvider();
            ID = id;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
                CaptionHeight = 0,
            });
            // The template is a Border that paints the window Background around a clipping
            // ContentPresenter, so the board's transparent surfaces show the window's background
            // colour or image.
            var windowFrameworkElementFactory = new FrameworkElementFactory(typeof(Border));
            windowFrameworkElementFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var presenterFrameworkElementFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFrameworkElementFactory.SetValue(ClipToBoundsProperty, true);
            windowFrameworkElementFactory.AppendChild(presenterFrameworkElementFactory);
            var template = new ControlTemplate
            {
                TargetType = typeof(Window),
                VisualTree = windowFrameworkElementFactory,
            };
            Template = template;
            Loaded += BlackboardWindow_Loaded;

            Background = BrushCreator.GetOrCreate("#0F261E");
            var inkBoard = new Board
            {
                Background = Brushes.Transparent,
            };
            inkBoard.Slides[0].Background = Brushes.Transparent;
            inkBoard.ContentFitting = FittingMode.Fill;
            // Manipulation gestures may zoom the board between half and four times its size, and
            // undo and redo are turned off for those gestures.
            _ = inkBoard.AddFilter(new ManipulationGestureFilter());
            inkBoard.GetSettings<ManipulationGestureSettings>()!.IsUndoRedoEnabled = false;
            inkBoard.GetSettings<ManipulationGestureSettings>()!.ElementBehaviorOnManipulation = ElementBehaviorOnManipulation.FixThis;
            inkBoard.GetSettings<ManipulationGestureSettings>()!.MaxScaleRatio = 4;
            inkBoard.GetSettings<ManipulationGestureSettings>()!.MinScaleRatio = 0.5;
            // The eraser gesture builds a fresh mode each time rather than reusing the provider's
            // eraser instance.
            inkBoard.GetSettings<EraserGestureSettings>()!.OnCreateEraserMode = () => new EraserModeWithTextElementErasing();

            InkBoard = inkBoard;
            Content = inkBoard;
            ((IPaintInitializer)new Initializer()).Initialize(inkBoard);
            ShowInTaskbar = false;
            Handle = new WindowInteropHelper(this).EnsureHandle();
            Closing += BlackboardWindow_Closing;
        }

        public string ID { get; }
        public string Type => "blackboard";
        public nint Handle { get; }
        public bool IsClosing { get; private set; }
        public Board InkBoard { get; set; }

        public void SetConfig(ConfigObj config)
        {
            // Each config field is optional, and a null value leaves that setting as it is.
            if (config.PenThickness != default)
            {
                InkBoard.GetSettings<InkBoardSettings>()!.InkThickness = config.PenThickness.Value;
            }
            if (config.PenColor != default)
            {
                // ColorConverter throws for a string it cannot parse.
                InkBoard.GetSettings<InkBoardSettings>()!.InkColor = (Color)ColorConverter.ConvertFromString(config.PenColor);
            }
            if (config.Background != default)
            {
                SetBackground(config.Background);
            }
            // Both background setters replace Background, so when a colour and an image are both
            // given, the image wins.
            if (config.BackgroundImage != default)
            {
                SetBackgroundImage(config.BackgroundImage);
            }
            if (config.UseInkRecognization != default)
            {
                _modesProvider.UseInkRecognization = config.UseInkRecognization.Value;
                // Only a board already in a pen mode is switched to the new pen variant, so an
                // active eraser stays in place.
                if (InkBoard.Mode is IPenMode)
                {
                    InkBoard.Mode = _modesProvider.PenMode;
                }
            }
            if (config.TopMost != default)
            {
                Topmost = config.TopMost.Value;
            }
        }

        public void GoToSlide(int index)
        {
            var count = InkBoard.Slides.Count;
            // Missing slides up to the index are appended first. With 2 slides and index 4, 4 - 2
            // + 1 = 3 transparent slides are inserted so that index 4 exists.
            if (count <= index)
            {
                InkBoard.Insert(Enumerable.Repeat(0, index - count + 1).Select(x => new Slide
                {
                    Background = Brushes.Transparent,
                }).ToList());
            }
            InkBoard.GoTo(index);
        }


        public void ClearSlides() => InkBoard.Clear(new Slide
        {
            Background = Brushes.Transparent,
        });

        public void SetBackground(string color)
        {
            Background = BrushCreator.GetOrCreate(color);
        }

        public void SetBackgroundImage(string backgroundImage)
        {
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(backgroundImage);
            bitmapImage.EndInit();
            Background = new ImageBrush(bitmapImage);
        }

        public void TakeImage(string path)
        {
            var slides = InkBoard.Slides;
            for (int i = 0; i < slides.Count; i++)
            {
                // The path is a directory, and each slide is written to it as its index followed
                // by .png, rendered at the board's slide size.
                slides[i].TakeSlide(Path.Combine(path, $"{i}.png"), InkBoard.SlideSize);
            }
        }

        bool _hasSlideSize;
        public new void UpdateWindowPosition(Point? point = null, Size? size = null, bool? windowed = false)
        {
            // Full screen is left first so the new position and size apply to the normal window
            // bounds. A windowed value of null or false puts the window back into full screen
            // afterwards.
            FullScreenHelper.EndFullScreen(this);
            if (point != default)
            {
                Left = point.Value.X;
                Top = point.Value.Y;
            }
            if (size != default)
            {
                Width = size.Value.Width;
                Height = size.Value.Height;
            }
            if (windowed != true)
            {
                FullScreenHelper.StartFullScreen(this);
            }

            // Only the first call sets the slide size, using the window's Width and Height at that
            // moment, and later moves or resizes keep it.
            if (_hasSlideSize == false)
            {
                InkBoard.SlideSize = new Size(Width, Height);
                _hasSlideSize = true;
            }
        }

        private void BlackboardWindow_Closing(object sender, CancelEventArgs e)
        {
            // IsClosing stays true from here on unless Loaded runs again and clears it.
            IsClosing = true;
            _modesProvider.Dispose();
        }

        private void BlackboardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IsClosing = false;
            // If UpdateWindowPosition was not called earlier, the window goes full screen at its
            // current position and the slide size is taken from it.
            if (_hasSlideSize == false)
            {
                UpdateWindowPosition();
            }
            if (_switchedToIndependentLocation == false)
            {
                InkBoard.SwitchToIndependentLocation();
                _switchedToIndependentLocation = true;
            }
        }

        bool _switchedToIndependentLocation = false;

        public bool SwitchMode(string mode)
        {
            // An unknown mode name returns false and leaves the current mode unchanged. "pen"
            // picks the recognition or plain pen mode according to the provider's flag.
            if (mode == "pen")
            {
                InkBoard.Mode = _modesProvider.PenMode;
                return true;
            }
            else if (mode == "eraser")
            {
                InkBoard.Mode = _modesProvider.EraserMode;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// These explicit interface members forward to the base Window methods.
        /// </summary>
        void IBoardWindow.Show() => base.Show();

        void IBoardWindow.Hide() => base.Hide();

        void IBoardWindow.Close() => base.Close();
    }
}
