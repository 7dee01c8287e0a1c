// Stand-in for Walterlv.Logging, the logger: a small working replacement that appends one
// time-stamped Markdown line a call, messages to the info file and errors to the error file.
using System;
using System.IO;

namespace Walterlv.Logging
{
    public interface ILogger
    {
        void Message(string text);
        void Error(string text);
        void Error(Exception exception);
        void Error(Exception exception, string text);
    }
}

namespace Walterlv.Logging.Markdown
{
    public class MarkdownLogger : ILogger
    {
        readonly object _lock = new object();
        readonly FileInfo _infoLog;
        readonly FileInfo _errorLog;
        readonly string _lineEnding;

        public MarkdownLogger(FileInfo infoLog, FileInfo errorLog, string lineEnding)
        {
            _infoLog = infoLog;
            _errorLog = errorLog;
            _lineEnding = lineEnding;
        }

        public void Message(string text) => Append(_infoLog, text);

        public void Error(string text) => Append(_errorLog, text);

        public void Error(Exception exception) => Error(exception, exception.Message);

        /// <summary>
        /// The exception, with its stack trace, follows its line as a code block.
        /// </summary>
        public void Error(Exception exception, string text) =>
            Append(_errorLog, text + _lineEnding + _lineEnding + "```" + _lineEnding + exception + _lineEnding + "```");

        void Append(FileInfo file, string text)
        {
            lock (_lock)
            {
                File.AppendAllText(file.FullName, $"- `{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}` {text}{_lineEnding}");
            }
        }
    }
}
