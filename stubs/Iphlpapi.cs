// Stand-in for the Iphlpapi namespace: address-change notification through .NET's NetworkChange.
using System;
using System.Net.NetworkInformation;

namespace Iphlpapi
{
    public class CNotifyAddrChange
    {
        private bool started;

        public event EventHandler<EventArgs> AddrChangedEvent;

        public CNotifyAddrChange() => Start();

        public void Start()
        {
            // NetworkChange goes on notifying, so a restart only subscribes once.
            if (!started)
            {
                NetworkChange.NetworkAddressChanged += OnAddressChanged;
                started = true;
            }
        }

        private void OnAddressChanged(object sender, EventArgs e) => AddrChangedEvent?.Invoke(this, e);
    }
}
