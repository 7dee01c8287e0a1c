// Stand-in for the ink framework's WPF helpers (Sytazo.Windows.*, Sytazo.Reflection): each does
// what its name says with WPF itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sytazo.Windows.Controls
{
    public class SafeWindow : Window
    {
    }
}

namespace Sytazo.Windows.Media
{
    public static class BrushCreator
    {
        static readonly Dictionary<string, Brush> _brushes = new Dictionary<string, Brush>();

        /// <summary>
        /// Makes a frozen brush for a colour string such as "#0F261E" once, and gives the same
        /// brush for that string after.
        /// </summary>
        public static Brush GetOrCreate(string color)
        {
            if (!_brushes.TryGetValue(color, out var brush))
            {
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                brush.Freeze();
                _brushes[color] = brush;
            }
            return brush;
        }
    }
}

namespace Sytazo.Windows.Shell
{
    public static class FullScreenHelper
    {
        static readonly Dictionary<Window, Rect> _earlierBounds = new Dictionary<Window, Rect>();

        /// <summary>
        /// Makes the window cover the screen it is on, keeping its bounds for <see cref="EndFullScreen"/>.
        /// </summary>
        public static void StartFullScreen(Window window)
        {
            _earlierBounds.TryAdd(window, new Rect(window.Left, window.Top, window.Width, window.Height));
            var handle = new WindowInteropHelper(window).EnsureHandle();
            var screen = System.Windows.Forms.Screen.FromHandle(handle).Bounds;
            var fromDevice = HwndSource.FromHwnd(handle).CompositionTarget.TransformFromDevice;
            var topLeft = fromDevice.Transform(new Point(screen.Left, screen.Top));
            var size = fromDevice.Transform(new Point(screen.Width, screen.Height));
            window.Left = topLeft.X;
            window.Top = topLeft.Y;
            window.Width = size.X;
            window.Height = size.Y;
        }

        /// <summary>
        /// Gives the window back the bounds it had before full screen; a window not in full screen
        /// stays as it is.
        /// </summary>
        public static void EndFullScreen(Window window)
        {
            if (_earlierBounds.Remove(window, out var bounds))
            {
                window.Left = bounds.Left;
                window.Top = bounds.Top;
                window.Width = bounds.Width;
                window.Height = bounds.Height;
            }
        }
    }
}

namespace Sytazo.Reflection
{
    public static class ReflectionExtensions
    {
        public static object? GetProperty(this object instance, string name) =>
            instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(instance);
    }
}

namespace Sytazo.Windows.Mathematics.Geometries
{
    public static class RectExtensions
    {
        public static Rect UnionRect(this IEnumerable<Rect> rects) => rects.Aggregate(Rect.Empty, Rect.Union);
    }
}

namespace Sytazo.Windows.Media.Imaging
{
    public sealed class ImageFormat
    {
        readonly Func<BitmapEncoder> _createEncoder;

        ImageFormat(Func<BitmapEncoder> createEncoder)
        {
            _createEncoder = createEncoder;
        }

        public static ImageFormat FromFileName(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => new ImageFormat(() => new PngBitmapEncoder()),
            ".jpg" or ".jpeg" => new ImageFormat(() => new JpegBitmapEncoder()),
            ".bmp" => new ImageFormat(() => new BmpBitmapEncoder()),
            var extension => throw new NotSupportedException($"No image format for \"{extension}\"."),
        };

        internal BitmapEncoder CreateEncoder() => _createEncoder();
    }

    public static class BitmapSourceExtensions
    {
        /// <summary>
        /// Writes the bitmap to the file in the given format; an existing file is replaced only if
        /// overwrite is true.
        /// </summary>
        public static void SaveToFile(this BitmapSource bitmap, ImageFormat format, string path, bool overwrite)
        {
            var encoder = format.CreateEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew);
            encoder.Save(stream);
        }
    }
}
