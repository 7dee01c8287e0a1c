// Stand-in for the ink framework (Sytazo.Paint.Inks, Sytazo.Paint.Shell): the slide elements and
// the board's modes as plain types. The stand-in has no ink input, so a mode is only what the
// board is set to.
using System;
using Sytazo.Paint.Framework;

namespace Sytazo.Paint.Inks
{
    public class Ink : Element
    {
    }

    public class TextBlockElement : Element
    {
    }

    public class SoftPenInputFromBoardWritingMode : Mode, IPenMode, IDisposable
    {
        /// <summary>
        /// There is no pen input to stop here.
        /// </summary>
        public void SwitchOff()
        {
        }

        public void Dispose()
        {
        }
    }

    public class InkRecognizationMode : Mode, IPenMode
    {
    }
}

namespace Sytazo.Paint.Inks.HighPrecision.Erasing
{
    /// <summary>
    /// Registered for a FlatFrog touch frame. The stand-in's board has no eraser size to set.
    /// </summary>
    public class HighPrecisionEraserSizeBoardInitializer : IPaintInitializer
    {
        public void Initialize(Board board)
        {
        }
    }

    /// <summary>
    /// Registered for a generation 6 or compatible touch frame. The stand-in's board has no eraser
    /// size to set.
    /// </summary>
    public class Generation6OrCompatibleDeviceEraserSizeBoardInitializer : IPaintInitializer
    {
        public void Initialize(Board board)
        {
        }
    }
}

namespace Sytazo.Paint.Shell
{
    public class EraserModeWithTextElementErasing : Mode
    {
    }
}
