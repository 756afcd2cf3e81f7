// Part of the Netcode stand-in: how named messages travel. LoopbackTransport serves a host with
// no remote clients (a message to itself is delivered on the next poll).
using System.Collections.Generic;

namespace Unity.Netcode
{
    public abstract class Transport
    {
        protected NetworkManager Manager;

        internal bool Start(NetworkManager manager) { Manager = manager; return Open(); }
        protected abstract bool Open();
        internal abstract void Send(ulong clientId, string name, byte[] payload);
        internal abstract void Poll();
        internal abstract void Disconnect(ulong clientId, string reason);
        internal abstract void Stop();

        protected void Deliver(ulong sender, string name, byte[] payload) { Manager.CustomMessagingManager.Deliver(sender, name, payload); }
    }

    public sealed class LoopbackTransport : Transport
    {
        private readonly Queue<(string Name, byte[] Payload)> _self = new Queue<(string, byte[])>();

        protected override bool Open() { return true; }
        internal override void Send(ulong clientId, string name, byte[] payload) { if (clientId == Manager.LocalClientId) _self.Enqueue((name, payload)); }
        internal override void Poll() { while (_self.Count > 0) { var m = _self.Dequeue(); Deliver(Manager.LocalClientId, m.Name, m.Payload); } }
        internal override void Disconnect(ulong clientId, string reason) { }
        internal override void Stop() { _self.Clear(); }
    }
}
