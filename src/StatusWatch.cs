/*
 * The status watch's inputs in one text: the WARP service state, the signed-in users, the local
 * Administrators and whether the bridge listens. The host compares it every Period and runs a
 * cycle when it differs from the one taken at the last report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteDex
{
    public static class StatusWatch
    {
        /// <summary>How often the host compares the signature.</summary>
        public static readonly TimeSpan Period = TimeSpan.FromSeconds(15);

        public static string Signature(string cloudflareService, IEnumerable<string> signedInUsers,
            IEnumerable<string> administratorSids, bool bridgeListening)
        {
            // Sorted, so the same people in another enumeration order are no change; the parts are
            // joined with separators that names and SIDs do not contain.
            return string.Join("\n", new[]
            {
                cloudflareService ?? "",
                string.Join("|", (signedInUsers ?? Enumerable.Empty<string>()).OrderBy(u => u, StringComparer.OrdinalIgnoreCase)),
                string.Join("|", (administratorSids ?? Enumerable.Empty<string>()).OrderBy(a => a, StringComparer.Ordinal)),
                bridgeListening ? "listening" : "not listening"
            });
        }

        /// <summary>The SIDs of the local Administrators group's members.</summary>
        public static List<string> AdministratorSids() => NetGroup.Members();
    }
}
