// Stand-in for the ink framework (Sytazo.Paint.Settings, Sytazo.Paint.Framework.Settings,
// Sytazo.Paint.Features): settings that keep what their callers set, and the gesture filter as a
// plain marker, for the stand-in has no gestures.
using System;
using System.Windows.Media;
using Sytazo.Paint.Framework;

namespace Sytazo.Paint.Settings
{
    public class InkBoardSettings
    {
        public double InkThickness { get; set; }
        public Color InkColor { get; set; }
    }
}

namespace Sytazo.Paint.Framework.Settings
{
    public enum ElementBehaviorOnManipulation
    {
        FixThis,
    }

    public class ManipulationGestureSettings
    {
        public bool IsUndoRedoEnabled { get; set; }
        public ElementBehaviorOnManipulation ElementBehaviorOnManipulation { get; set; }
        public double MaxScaleRatio { get; set; }
        public double MinScaleRatio { get; set; }
    }

    public class EraserGestureSettings
    {
        public Func<Mode>? OnCreateEraserMode { get; set; }
    }
}

namespace Sytazo.Paint.Features
{
    public class ManipulationGestureFilter
    {
    }
}
