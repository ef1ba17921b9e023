/*
 * Holds the recorded outcome of one remote command, stamped in UTC, keeping the server's expiry
 * only when one was sent.
 */
using System;

namespace CalteDex
{
    /// <summary>One command's outcome.</summary>
    public sealed class CommandRecord
    {
        public string Id { get; set; }
        public string Site { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public DateTime AtUtc { get; set; }
        // The command's own expiry. Null when the server sent none.
        public DateTime? ExpiresUtc { get; set; }
    }
}
