/*
 * Describes a downloaded installer waiting to run: where it lies on disk, and the version, SHA-256
 * hash and size that identify it.
 */
using System;
using System.IO;

namespace CalteDex
{
    /// <summary>
    /// An update that is downloaded and waiting to be installed.
    /// </summary>
    public sealed class PendingUpdate
    {
        public string Id { get; set; }
        public string Site { get; set; }
        public string Version { get; set; }
        /// <summary>Installer path on disk.</summary>
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public DateTime ReceivedUtc { get; set; }
    }
}
