/*
 * Stand-ins for the Windows-facing interfaces, shared by the tests: they keep what is done to
 * them in memory so a test can look, and do nothing to this machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalteDex.Tests
{
    /// <summary>
    /// Collects every log call as one line with an INFO or ERROR prefix; each method locks Lines,
    /// so calls from several threads do not add to the list at the same time.
    /// </summary>
    sealed class ListLog : ILog
    {
        public readonly List<string> Lines = new List<string>();
        public void Info(string message) { lock (Lines) Lines.Add("INFO " + message); }
        /// <summary>
        /// When an exception is given, only its Message is added after a colon; a null exception
        /// leaves just the prefix and the text.
        /// </summary>
        public void Error(string message, Exception e = null) { lock (Lines) Lines.Add("ERROR " + message + (e == null ? "" : ": " + e.Message)); }
        /// <summary>
        /// Matches a substring anywhere in a line, prefix included, so Has("ERROR") finds any
        /// logged error.
        /// </summary>
        public bool Has(string part) { lock (Lines) return Lines.Any(l => l.Contains(part)); }
    }

    /// <summary>
    /// Each call returns the public fields as they stand, so a test can change them between steps;
    /// by default one user is signed in and is also the only administrator.
    /// </summary>
    sealed class FakeProbe : ISystemProbe
    {
        public string Name = "PC-1";
        public List<string> Users = new List<string> { "PC-1\\anna" };
        public List<string> Admins = new List<string> { "PC-1\\anna" };
        public CloudflareStatus Cf = new CloudflareStatus();
        public string ComputerName() => Name;
        public List<string> SignedInUsers() => Users;
        public List<string> Administrators() => Admins;
        public CloudflareStatus Cloudflare() => Cf;
    }

    sealed class FakeRegistry : IRegistry
    {
        /// <summary>
        /// Keys compare without regard to case, as registry paths and value names do on Windows.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Joins key and name with two backslashes into one flat dictionary key.
        /// </summary>
        static string K(string key, string name) => key + "\\\\" + name;
        public void SetString(string key, string name, string value) => Values[K(key, name)] = value;
        public string GetString(string key, string name) => Values.TryGetValue(K(key, name), out var v) ? v as string : null;
        /// <summary>
        /// Finds a key's names by prefix, then cuts key.Length + 2 characters to drop the key and
        /// both backslashes; for key K holding value A, the stored entry is K, two backslashes, A,
        /// and the result is A.
        /// </summary>
        public string[] ValueNames(string key) => Values.Keys.Where(k => k.StartsWith(key + "\\\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Substring(key.Length + 2)).ToArray();
        public void DeleteValue(string key, string name) => Values.Remove(K(key, name));
        public void SetDword(string key, string name, int value) => Values[K(key, name)] = value;
        /// <summary>
        /// The as cast and the int pattern each reject the other type, so a string reads as null
        /// here and an int reads as null through GetString.
        /// </summary>
        public int? GetDword(string key, string name) => Values.TryGetValue(K(key, name), out var v) && v is int i ? i : (int?)null;
    }

    /// <summary>Answers each post with Reply and keeps every request.</summary>
    sealed class FakeHttp : IHttp
    {
        public sealed class Request { public string Url; public byte[] Body; public IDictionary<string, string> Headers; }
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// By default every post gets a 404 with an empty body; a test replaces Reply to answer by
        /// URL or body.
        /// </summary>
        public Func<Request, HttpResult> Reply = r => new HttpResult { Status = 404, Body = "" };
        public HttpResult Post(string url, byte[] body, IDictionary<string, string> headers)
        {
            // The headers are copied into a new dictionary, so later changes to the caller's
            // dictionary do not alter what the test sees.
            var r = new Request { Url = url, Body = body, Headers = new Dictionary<string, string>(headers) };
            lock (Requests) Requests.Add(r);
            return Reply(r);
        }
    }

    sealed class FakeAccounts : IWindowsAccounts
    {
        public string ItSid;
        public bool ItEnabled;
        public string LastPassword;
        public readonly HashSet<string> AdminSids = new HashSet<string>();
        public string ItAdminSid() => ItSid;
        public bool ItAdminEnabled() => ItEnabled;
        public void CreateOrResetItAdmin(string password)
        {
            LastPassword = password;
            // The first call assigns a fixed SID and later calls keep it, so a reset changes only
            // the password and the enabled flag and adds the SID to the admin set again.
            ItSid = ItSid ?? "S-1-5-21-1-2-3-1001";
            ItEnabled = true;
            AdminSids.Add(ItSid);
        }
        public bool IsAdmin(string sid) => AdminSids.Contains(sid);
        public void RemoveAdmin(string sid) => AdminSids.Remove(sid);
        public void AddAdmin(string sid) => AdminSids.Add(sid);
        /// <summary>
        /// Counts every SID in AdminSids other than sid; no enabled state is kept per SID.
        /// </summary>
        public int EnabledAdminCountExcluding(string sid) => AdminSids.Count(s => s != sid);
    }

    /// <summary>
    /// Records each control call as a string in call order, so a test can compare the whole
    /// sequence; Repair returns an empty list each time.
    /// </summary>
    sealed class FakeFilter : IFilterControl
    {
        public bool Installed = true;
        public readonly List<string> Calls = new List<string>();
        public bool CloudflareInstalled() => Installed;
        public void ActivateFilter() => Calls.Add("activate");
        public void DeactivateFilter() => Calls.Add("deactivate");
        public void Lock() => Calls.Add("lock");
        /// <summary>
        /// The flag is written in bool's own ToString form, True or False.
        /// </summary>
        public void Unlock(bool filterActive) => Calls.Add("unlock " + filterActive);
        public List<string> Repair(AgentState s) { Calls.Add("repair"); return new List<string>(); }
        public void RemoveCloudflare() => Calls.Add("remove");
    }

    /// <summary>A fresh folder under the system temp, removed when disposed.</summary>
    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A GUID in N form, thirty-two hex digits without dashes, keeps each folder apart from the
        /// others in the temp path.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "caltedex-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string File(string name) => System.IO.Path.Combine(Path, name);
        /// <summary>
        /// Only an IOException is swallowed, so a folder that cannot be removed for that reason
        /// does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
