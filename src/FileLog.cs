/*
 * Appends timestamped INFO and ERROR lines to one log file and rotates it by size. When the file
 * has grown past maxBytes, which defaults to 1 MiB, it is renamed to a ".1" sibling before the
 * next line is written, so at most two files exist. A single lock serialises writers inside this
 * process, and I/O or permission failures drop the line rather than throw.
 */
using System;
using System.IO;

namespace CalteDex
{
    // The log never fails a functional path: a logging failure is non-blocking.
    public sealed class FileLog : ILog
    {
        private readonly string path;
        private readonly long maxBytes;
        private readonly object gate = new object();

        public FileLog(string path, long maxBytes = 1048576)
        {
            this.path = path;
            this.maxBytes = maxBytes;
        }

        public void Info(string message) { Write("INFO ", message); }

        public void Error(string message, Exception e = null)
        {
            Write("ERROR", e == null ? message : message + ": " + e);
        }

        private void Write(string level, string message)
        {
            lock (gate)
            {
                try
                {
                    // Size is checked before writing, so the live file can exceed maxBytes by one
                    // message before it rotates. For example, "agent.log" becomes "agent.1.log",
                    // replacing any earlier copy.
                    if (File.Exists(path) && new FileInfo(path).Length > maxBytes)
                    {
                        string old = Path.Combine(Path.GetDirectoryName(path),
                            Path.GetFileNameWithoutExtension(path) + ".1" + Path.GetExtension(path));
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z " + level + " " + message + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
