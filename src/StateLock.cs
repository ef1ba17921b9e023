/*
 * Gives processes sharing a state file a mutual-exclusion lock. Holding state.lock in the same
 * directory open with no sharing is the lock, and disposing the stream releases it. Acquire polls
 * until its timeout and then returns an unheld lock instead of throwing, so callers check Held and
 * may continue without it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace CalteDex
{
    // Guards state.json against concurrent writers.
    internal sealed class StateLock : IDisposable
    {
        internal const string FileName = "state.lock";
        private const int PollMs = 50;
        private readonly FileStream stream;

        public bool Held { get { return stream != null; } }

        private StateLock(FileStream stream) { this.stream = stream; }

        // Waits up to timeoutMs for the lock file; on timeout or any other failure the
        // returned lock is not held.
        public static StateLock Acquire(string statePath, int timeoutMs)
        {
            // The lock file sits beside the state file and is only ever opened, never deleted.
            string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(statePath)), FileName);
            Stopwatch sw = Stopwatch.StartNew();
            for (;;)
            {
                try
                {
                    var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new StateLock(s);
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    // At 50 ms per poll, a 10000 ms timeout allows about 200 tries.
                    if (sw.ElapsedMilliseconds >= timeoutMs) return new StateLock(null);
                    Thread.Sleep(PollMs);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Errors other than a sharing violation, such as access denied, give up at
                    // once.
                    return new StateLock(null);
                }
            }
        }

        private static bool IsSharingViolation(IOException e)
        {
            int hr = e.HResult;
            int code = hr & 0xFFFF;
            // Accepts only HRESULTs wrapping a Win32 error (the 0x8007 prefix) whose code is 32 or
            // 33, the sharing and lock violations.
            return (hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) && (code == 32 || code == 33);
        }

        public void Dispose()
        {
            if (stream != null) stream.Dispose();
        }
    }
}
