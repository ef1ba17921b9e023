/*
 * Machine policies for Chrome and Edge. EnsureBridgeAllowList keeps the allowed SMS origins in
 * each browser's local-network-access allow list, so their pages may call the bridge on
 * 127.0.0.1; ApplyDoh turns browser secure DNS off while the filter is on, so name lookups go
 * through the filter, and RemoveDoh takes that value away again. Each returns what it had to
 * change, so the cycle can report repairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalteDex
{
    public static class BrowserPolicies
    {
        private static readonly KeyValuePair<string, string>[] Browsers =
        {
            new KeyValuePair<string, string>("Chrome", "SOFTWARE\\Policies\\Google\\Chrome"),
            new KeyValuePair<string, string>("Edge", "SOFTWARE\\Policies\\Microsoft\\Edge"),
        };

        private const string AllowList = "LocalNetworkAccessAllowedForUrls";
        private const string Doh = "DnsOverHttpsMode";

        public static List<string> EnsureBridgeAllowList(IRegistry reg, List<string> origins)
        {
            var fixes = new List<string>();
            foreach (var b in Browsers)
            {
                string key = b.Value + "\\" + AllowList;
                // A list policy is a key whose values are named 1, 2, 3...; entries put there by
                // anyone else are left alone.
                var names = new HashSet<string>(reg.ValueNames(key));
                var have = names.Select(n => reg.GetString(key, n)).Where(v => v != null).ToList();
                int next = 1;
                foreach (string origin in origins)
                {
                    if (have.Contains(origin, StringComparer.OrdinalIgnoreCase)) continue;
                    while (names.Contains(next.ToString())) next++;
                    reg.SetString(key, next.ToString(), origin);
                    names.Add(next.ToString());
                    have.Add(origin);
                    fixes.Add(b.Key + " " + AllowList + ": added " + origin);
                }
            }
            return fixes;
        }

        public static List<string> ApplyDoh(IRegistry reg)
        {
            var changed = new List<string>();
            foreach (var b in Browsers)
            {
                if (reg.GetString(b.Value, Doh) == "off") continue;
                reg.SetString(b.Value, Doh, "off");
                changed.Add(b.Key + " " + Doh);
            }
            return changed;
        }

        public static void RemoveDoh(IRegistry reg)
        {
            foreach (var b in Browsers) reg.DeleteValue(b.Value, Doh);
        }
    }
}
