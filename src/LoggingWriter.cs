/*
 * Tees console output. Each write goes unchanged to the wrapped writer and is also copied into an
 * in-memory buffer, which GetLog returns as one string.
 */
using System;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;

namespace wsWellaNia
{
    // Wrapper que captura toda la salida de consola
    internal class LoggingWriter : TextWriter
    {
        private TextWriter _original;
        private readonly StringBuilder _sb;

        public LoggingWriter(TextWriter inner)
        {
            _original = inner;
            _sb = new StringBuilder();
        }

        public override Encoding Encoding => _original.Encoding;

        public override void Write(char value)
        {
            _original.Write(value);
            _sb.Append(value);
        }

        public override void Write(string? value)
        {
            _original.Write(value);
            _sb.Append(value);
        }

        public override void WriteLine()
        {
            _original.WriteLine();
            _sb.AppendLine();
        }

        public override void WriteLine(string? value)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            var linea = $"[{time}] {value}";
            // Only the buffered copy gets the HH:mm:ss prefix. The wrapped writer receives the
            // bare text.
            _original.WriteLine(value);
            _sb.AppendLine(linea);
        }

        /// <summary>
        /// The buffer is never cleared, so it grows for the life of the writer.
        /// </summary>
        public string GetLog() => _sb.ToString();
    }
}
