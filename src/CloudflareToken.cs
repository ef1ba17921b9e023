/*
 * The service token a site's heartbeat reply carries for enrolling the Cloudflare client. The
 * team comes from the configuration; the client id and secret only ever come from SMS.
 */
namespace CalteDex
{
    /// <summary>Enrolment credentials for the Cloudflare client, as SMS sends them.</summary>
    public sealed class CloudflareToken
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
