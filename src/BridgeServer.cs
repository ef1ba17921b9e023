/*
 * The local bridge's listener. Start binds 127.0.0.1 on the first port of the configured list
 * that is free and accepts connections on a background thread. Each connection carries one
 * HTTP/1.1 request, read with bounded sizes and a read timeout, handed to BridgeHandler as a
 * BridgeRequest, and answered with the handler's status, headers and body before the connection
 * is closed. EnsureListening lets each cycle bind again when no port could be had, or the
 * listener was lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CalteDex
{
    public sealed class BridgeServer : IDisposable
    {
        /// <summary>Request line and headers together; a browser's request fits well inside.</summary>
        private const int MaxHeadBytes = 16 * 1024;
        /// <summary>A proof request body is a nonce and an origin.</summary>
        private const int MaxBodyBytes = 16 * 1024;
        /// <summary>A client that stops sending holds its connection no longer than this per read.</summary>
        private const int TimeoutMs = 5000;

        private static readonly byte[] HeadEnd = { 13, 10, 13, 10 };

        private readonly BridgeHandler handler;
        private readonly List<int> ports;
        private readonly ILog log;
        /// <summary>Start, EnsureListening and Dispose come from the service, cycle and timer threads.</summary>
        private readonly object gate = new object();
        private TcpListener listener;
        private bool disposed;
        private volatile bool listening;

        public BridgeServer(BridgeHandler handler, List<int> ports, ILog log)
        {
            this.handler = handler; this.ports = ports; this.log = log;
        }

        public bool Listening { get { return listening; } }

        public void Start()
        {
            lock (gate)
            {
                if (disposed || listening) return;
                foreach (int port in ports)
                {
                    var l = new TcpListener(IPAddress.Loopback, port);
                    try { l.Start(); }
                    catch (SocketException e)
                    {
                        log.Info("Bridge: port " + port + " cannot be bound: " + e.Message);
                        continue;
                    }
                    listener = l;
                    listening = true;
                    log.Info("Bridge listening on 127.0.0.1:" + port);
                    new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "Bridge" }.Start();
                    return;
                }
                log.Error(NoPortText());
            }
        }

        public string EnsureListening()
        {
            if (listening) return null;
            Start();
            return listening ? null : NoPortText();
        }

        private string NoPortText()
        {
            return "bridge: no port of " + string.Join(",", ports) + " can be bound";
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                listening = false;
                if (listener != null) listener.Stop();
                listener = null;
            }
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception e)
                {
                    lock (gate)
                    {
                        // Stopped by Dispose: nothing to say. Otherwise the listener is lost, and
                        // the next cycle's EnsureListening binds again.
                        if (listener != l) return;
                        log.Error("Bridge listener failed", e);
                        listening = false;
                        listener = null;
                        l.Stop();
                        return;
                    }
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = TimeoutMs;
                    c.SendTimeout = TimeoutMs;
                    NetworkStream stream = c.GetStream();
                    BridgeRequest req = Read(stream);
                    BridgeResponse res;
                    if (req == null) res = new BridgeResponse { Status = 400 };
                    else
                    {
                        req.ClientPort = ((IPEndPoint)c.Client.RemoteEndPoint).Port;
                        req.ServerPort = ((IPEndPoint)c.Client.LocalEndPoint).Port;
                        res = handler.Handle(req);
                    }
                    Write(stream, res);
                }
                // The client went away or was too slow; there is no one left to answer.
                catch (IOException) { }
                catch (Exception e) { log.Error("Bridge request", e); }
            }
        }

        /// <summary>Null when the request is malformed or too large.</summary>
        private static BridgeRequest Read(Stream s)
        {
            var data = new MemoryStream();
            var buf = new byte[4096];
            int headEnd;
            while ((headEnd = IndexOf(data.GetBuffer(), (int)data.Length, HeadEnd)) < 0)
            {
                if (data.Length > MaxHeadBytes) return null;
                int n = s.Read(buf, 0, buf.Length);
                if (n == 0) return null;
                data.Write(buf, 0, n);
            }
            if (headEnd > MaxHeadBytes) return null;

            string[] lines = Encoding.ASCII.GetString(data.GetBuffer(), 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length != 3 || !first[2].StartsWith("HTTP/1.")) return null;
            var req = new BridgeRequest { Method = first[0], Path = first[1].Split('?')[0] };

            int length = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) return null;
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) req.Origin = value;
                else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                         (!int.TryParse(value, out length) || length < 0 || length > MaxBodyBytes))
                    return null;
            }

            // What came with the head beyond the blank line is the start of the body.
            int start = headEnd + HeadEnd.Length;
            var body = new MemoryStream();
            body.Write(data.GetBuffer(), start, Math.Min((int)data.Length - start, length));
            while (body.Length < length)
            {
                int n = s.Read(buf, 0, Math.Min(buf.Length, length - (int)body.Length));
                if (n == 0) return null;
                body.Write(buf, 0, n);
            }
            req.Body = Encoding.UTF8.GetString(body.GetBuffer(), 0, length);
            return req;
        }

        private static int IndexOf(byte[] data, int count, byte[] part)
        {
            for (int i = 0; i + part.Length <= count; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j]) j++;
                if (j == part.Length) return i;
            }
            return -1;
        }

        private static void Write(Stream s, BridgeResponse res)
        {
            byte[] body = Encoding.UTF8.GetBytes(res.Body ?? "");
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(res.Status).Append(' ').Append(Reason(res.Status)).Append("\r\n");
            foreach (var h in res.Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            // A 204 carries no Content-Length.
            if (res.Status != 204) head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            s.Write(headBytes, 0, headBytes.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 503: return "Service Unavailable";
                default: return "Status";
            }
        }
    }
}
