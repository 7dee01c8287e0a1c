/*
 * Supplies the pen and eraser modes for a blackboard window, creating each one lazily on first use
 * and then reusing it. PenMode is chosen on each read by the UseInkRecognization flag, so callers
 * must read it again after changing the flag to get the matching mode. Dispose releases the plain
 * pen mode.
 */
using System;
using Sytazo.Paint.Framework;
using Sytazo.Paint.Inks;
using Sytazo.Paint.Shell;

namespace BoardService.Blackboard
{
    class BlackboardModesProvider
    {
        readonly Lazy<EraserModeWithTextElementErasing> _eraserMode = new Lazy<EraserModeWithTextElementErasing>(() => new EraserModeWithTextElementErasing());
        readonly Lazy<SoftPenInputFromBoardWritingMode> _penMode = new Lazy<SoftPenInputFromBoardWritingMode>(() => new SoftPenInputFromBoardWritingMode());
        readonly Lazy<InkRecognizationMode> _recognizationMode = new Lazy<InkRecognizationMode>(() => new InkRecognizationMode());

        /// <summary>
        /// Both pen instances can exist after the flag is toggled, and this property never
        /// recreates either of them.
        /// </summary>
        public Mode PenMode => UseInkRecognization ? _recognizationMode.Value : _penMode.Value;
        public Mode EraserMode => _eraserMode.Value;
        public bool UseInkRecognization { get; set; }

        #region IDisposable Support

        bool disposedValue = false; // 要检测冗余调用

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing) // 清理托管状态(托管对象)
                {
                    // Checking IsValueCreated keeps disposal from creating a pen mode only to
                    // dispose it.
                    if (_penMode.IsValueCreated)
                    {
                        _penMode.Value.SwitchOff();
                        _penMode.Value.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
