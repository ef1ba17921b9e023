// SKELETON: to be written (issue 6).
using System;
using System.Collections.Generic;
namespace CalteDex
{
    public sealed class BridgeServer : IDisposable
    {
        public BridgeServer(BridgeHandler handler, List<int> ports, ILog log) { }
        public bool Listening { get; private set; }
        public void Start() { throw new NotImplementedException(); }
        public string EnsureListening() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
