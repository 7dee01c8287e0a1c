/*
 * Renders slides to image files. The public TakeSlide forces the slide's layout to its page size,
 * then runs the capture through UseReloadedElements. The capture frames the region of the ink
 * canvas that holds the content, scales it into the requested pixel size over black, and saves it
 * in the format chosen from the file name. A counter shared by all captures starts a background
 * full garbage collection after every sixth saved image.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Sytazo.Paint.Framework;
using Sytazo.Reflection;
using Sytazo.Windows.Mathematics.Geometries;
using Sytazo.Windows.Media.Imaging;

namespace BoardService
{
    public static class SlideSnapExtensions
    {
        static int _takeSlidesCount;
        const int TriggerGcSlides = 6;

        public static void TakeSlide(this Slide slide, string path, Size size)
        {
            slide.TakeSlide(x => x.TakeSlidePrivate(path, ImageFormat.FromFileName(path), size));
        }

        static void TakeSlide(this Slide slide, Action<Slide> action)
        {
            UpdateLayout(slide);
            slide.UseReloadedElements(action);
        }

        static void TakeSlidePrivate(this Slide slide, string path, ImageFormat format, Size size)
        {
            if (size == default)
            {
                size = new Size(1280, 720);
            }
            var pageRect = new Rect(default, new Point(slide.Width, slide.Height));
            var pageContentRect = slide.Elements.Select(element => element.Outline.GetExternalBounds(true)).UnionRect();
            // The page rectangle grown by 5 units on each side is the tolerance. Content inside
            // it, or no content at all, captures just the page.
            var innerPageRect = pageRect;
            innerPageRect.Inflate(new Size(5, 5));
            if (innerPageRect.Contains(pageContentRect) || pageContentRect.IsEmpty)
            {
                pageContentRect = pageRect;
            }
            else
            {
                // Otherwise the content bounds are widened around their centre to at least the
                // page size, then padded by 1/64 of each dimension on every side. For a 1000 by
                // 600 page with content 1200 wide and 200 high, the height grows by 200 above and
                // below to reach 600, and the margins are then 18.75 and 9.375.
                if (pageContentRect.Width < slide.Width)
                {
                    pageContentRect.Inflate((slide.Width - pageContentRect.Width) / 2, 0);
                }
                if (pageContentRect.Height < slide.Height)
                {
                    pageContentRect.Inflate(0, (slide.Height - pageContentRect.Height) / 2);
                }
                pageContentRect.Inflate(new Size(pageContentRect.Width / 64, pageContentRect.Height / 64));
            }

            // ReSharper disable PossibleNullReferenceException
            // ReSharper disable AssignNullToNotNullAttribute
            // ReSharper disable InlineOutVariableDeclaration
            var inkCanvas = (UIElement)slide.GetProperty("Canvas");

            // The absolute Viewbox selects that canvas region in the canvas's own coordinates, and
            // the brush scales it to fill the output rectangle.
            var brush = new VisualBrush(inkCanvas)
            {
                Viewbox = pageContentRect,
                ViewboxUnits = BrushMappingMode.Absolute,
            };
            var border = new Border
            {
                Child = new Rectangle
                {
                    Fill = brush,
                    Width = size.Width,
                    Height = size.Height,
                },
                Background = new SolidColorBrush(Colors.Black),
            };
            border.Arrange(new Rect(size));
            // Rendering at 96 DPI makes one pixel equal one unit of the requested size.
            var renderBitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(border);
            renderBitmap.SaveToFile(format, path, true);

            // ReSharper restore InlineOutVariableDeclaration
            // ReSharper restore AssignNullToNotNullAttribute
            // ReSharper restore PossibleNullReferenceException

            TriggerGc();
        }

        /// <summary>
        /// 手动触发 GC 来降低内存占用，降低生成图片时出现“内存不足”的概率。
        /// </summary>
        static void TriggerGc()
        {
            _takeSlidesCount++;

            // 为了避免假如编辑器一次性开启非常多个时导致 _takeSlidesCount 超过 int.MaxValue 溢出然后定时炸弹随时引爆，提前将其归零。
            if (_takeSlidesCount >= int.MaxValue)
            {
                _takeSlidesCount = 0;
            }

            // Each capture increments the counter, and collection runs only on multiples of
            // TriggerGcSlides. With 6, it fires after the 6th, 12th and 18th capture, on a thread
            // pool task that does not block the capture.
            if (_takeSlidesCount % TriggerGcSlides != 0)
            {
                return;
            }
            else
            {
                _ = Task.Run(() =>
                  {
                      GC.Collect();
                      GC.WaitForPendingFinalizers();
                      GC.Collect();
                  });
            }
        }

        static void UpdateLayout(Slide slide)
        {
            // 加载完画布以后，BVT 会一次 UpdateLayout，此时虽然有了一个尺寸，但并不准确（页面实际大小是 INIT_WIDTH x INIT_HEIGTH，但它给出的值是总画板大小）
            //  因此此处强制转化，修正大小
            int width = (int)slide.Width;
            // A slide with no page size set has a Width of NaN, which converts to 0, so its laid-out
            // ActualWidth is used instead.
            if (width == 0)
            {
                width = (int)slide.ActualWidth;
            }
            int height = (int)slide.Height;
            if (height == 0)
            {
                height = (int)slide.ActualHeight;
            }

            // Measuring and arranging the slide at these sizes before UpdateLayout, and then
            // updating each element, gives the capture current bounds.
            slide.Measure(new Size(width, height));
            slide.Arrange(new Rect(0, 0, width, height));
            slide.UpdateLayout();
            foreach (var element in slide.Elements)
            {
                element.UpdateLayout();
            }
        }
    }
}
