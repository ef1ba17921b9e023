/*
 * What one probe of the Cloudflare WARP client found: whether it is installed, whether its
 * service runs, the WARP state the client reports, and the organisation it is enrolled in (or why
 * that could not be read).
 */
namespace CalteDex
{
    /// <summary>One reading of the Cloudflare client.</summary>
    public sealed class CloudflareStatus
    {
        public bool Installed { get; set; }
        public bool ServiceRunning { get; set; }
        /// <summary>"on" or "plus" while WARP is connected; any other text, or null, is off.</summary>
        public string Warp { get; set; }
        /// <summary>Null when the organisation could not be read; OrganizationError says why.</summary>
        public string Organization { get; set; }
        public string OrganizationError { get; set; }
    }
}
