/*
 * Declares the interfaces the core logic uses for the machine, logging, registry, HTTP and
 * server-side work. Core classes such as WindowsAccounts and FilterControl take these as
 * constructor arguments instead of reaching the system directly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CalteDex
{
    public interface ISystemProbe
    {
        string ComputerName();
        List<string> SignedInUsers();
        List<string> Administrators();
        /// <summary>
        /// FilterControl treats a null result as not installed.
        /// </summary>
        CloudflareStatus Cloudflare();
    }

    public interface ILog
    {
        void Info(string message);
        /// <summary>
        /// FilterControl passes a short context label here, together with the exception it caught.
        /// </summary>
        void Error(string message, Exception e = null);
    }

    public interface IRegistry
    {
        void SetString(string key, string name, string value);
        string GetString(string key, string name);
        string[] ValueNames(string key);
        void DeleteValue(string key, string name);
        void SetDword(string key, string name, int value);
        int? GetDword(string key, string name);            // null when missing
    }

    public interface IEscrowPoster
    {
        // Posts a sealed password blob.
        string Post(string site, Guid deviceId, string commandId, EscrowBlob blob);
    }

    public enum RegisterOutcome { Failed, Issued, Known }

    public interface IUpdateLauncher
    {
        CommandRecord Accept(string site, JObject manifest, AgentState s);
        void Tick(AgentState s);
        void StartUninstall();
    }

    public interface IHttp
    {
        HttpResult Post(string url, byte[] body, IDictionary<string, string> headers);
    }
}
