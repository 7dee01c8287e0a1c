// Stand-in for the ink framework (Sytazo.Paint.Framework): a plain board that keeps its slides,
// settings and mode as its callers set them. It has no ink input, recognition, gestures or
// drawing engine.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Sytazo.Paint.Framework
{
    public enum FittingMode
    {
        Fill,
    }

    /// <summary>
    /// Shows its current slide. Slides take the board's slide size once it is set; before that
    /// they size to the board.
    /// </summary>
    public class Board : Border
    {
        readonly Dictionary<Type, object> _settings = new Dictionary<Type, object>();
        readonly HashSet<object> _filters = new HashSet<object>();
        Size _slideSize;

        public Board()
        {
            Child = Slides[0];
        }

        public List<Slide> Slides { get; } = new List<Slide> { new Slide() };
        public Slide CurrentSlide => (Slide)Child;
        public FittingMode ContentFitting { get; set; }
        public Mode? Mode { get; set; }
        public UndoRedoProvider UndoRedoProvider { get; } = new UndoRedoProvider();

        public Size SlideSize
        {
            get => _slideSize;
            set
            {
                _slideSize = value;
                Slides.ForEach(Fit);
            }
        }

        public void GoTo(int index) => Child = Slides[index];

        public void Insert(IEnumerable<Slide> slides)
        {
            foreach (var slide in slides)
            {
                Fit(slide);
                Slides.Add(slide);
            }
        }

        public void Clear(Slide slide)
        {
            Slides.Clear();
            Insert(new[] { slide });
            GoTo(0);
        }

        public bool AddFilter(object filter) => _filters.Add(filter);

        public T? GetSettings<T>() where T : class, new()
        {
            if (!_settings.TryGetValue(typeof(T), out var settings))
            {
                _settings[typeof(T)] = settings = new T();
            }
            return (T)settings;
        }

        /// <summary>
        /// The stand-in has no viewport of its own to detach from the window, so this does nothing.
        /// </summary>
        public void SwitchToIndependentLocation()
        {
        }

        void Fit(Slide slide)
        {
            if (_slideSize != default)
            {
                slide.Width = _slideSize.Width;
                slide.Height = _slideSize.Height;
            }
        }
    }

    /// <summary>
    /// Nothing is ever drawn without ink input, so there is no history to step through.
    /// </summary>
    public class UndoRedoProvider
    {
        public void Undo(int steps)
        {
        }

        public void Redo(int steps)
        {
        }
    }

    public class Slide : Border
    {
        public Slide()
        {
            Child = Canvas;
        }

        public List<Element> Elements { get; } = new List<Element>();

        Canvas Canvas { get; } = new Canvas();

        public void RemoveAll<T>() where T : Element => Elements.RemoveAll(element => element is T);

        public void UseReloadedElements(Action<Slide> action) => action(this);
    }

    public abstract class Element : FrameworkElement
    {
        public Outline Outline => new Outline(this);
    }

    public class Outline
    {
        readonly Element _element;

        public Outline(Element element)
        {
            _element = element;
        }

        /// <summary>
        /// The element's place in its slide. The stand-in draws no strokes, so there is no stroke
        /// width to add either way.
        /// </summary>
        public Rect GetExternalBounds(bool withStroke) => LayoutInformation.GetLayoutSlot(_element);
    }

    public abstract class Mode
    {
    }

    public interface IPenMode
    {
    }

    public interface IPaintInitializer
    {
        void Initialize(Board board);
    }

    public static class PaintInitializationManager
    {
        internal static readonly List<IPaintInitializer> Initializers = new List<IPaintInitializer>();

        public static void RegisterPaintBoardInitializer(IPaintInitializer initializer) => Initializers.Add(initializer);
    }

    /// <summary>
    /// Applies to a board every initializer registered with <see cref="PaintInitializationManager"/>.
    /// </summary>
    public class Initializer : IPaintInitializer
    {
        void IPaintInitializer.Initialize(Board board) => PaintInitializationManager.Initializers.ForEach(initializer => initializer.Initialize(board));
    }
}
