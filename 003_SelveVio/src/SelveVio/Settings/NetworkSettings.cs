using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SelveVio
{
    public partial class AppSettings
    {
        public partial class NetworkSettings
        {
            /// <summary>
            /// Binds the list to the system's adapters (by name): adds new ones, drops vanished ones
            /// unless selected. Supported = a listed interface type with IPv4; Active = supported, not
            /// down and, with UseSelectedInterfaces, selected.
            /// </summary>
            public void RefreshNetworkAdapters()
            {
                lock (Interfaces)
                {
                    var ifaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (var adapter in Interfaces) adapter.Iface = ifaces.FirstOrDefault(i => i.Name == adapter.Name);
                    Interfaces.RemoveAll(adapter => adapter.Iface == null && !adapter.Selected);
                    Interfaces.AddRange(ifaces.Where(i => !Interfaces.Any(adapter => adapter.Name == i.Name))
                        .Select(i => new Networkadapter { Name = i.Name, Iface = i }));
                    foreach (var adapter in Interfaces)
                    {
                        adapter.Supported = adapter.IPv4Enabled && InterfacesTypes.Contains(adapter.InterfaceType);
                        adapter.Subnets = adapter.Iface == null ? string.Empty : string.Join(", ", adapter.Iface.GetIPProperties().UnicastAddresses
                            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                            .Select(a => $"{a.Address}/{a.PrefixLength}"));
                        // Linux reports loopback as Unknown, so only Down counts as not up here.
                        adapter.Active = adapter.Supported && adapter.Iface.OperationalStatus != OperationalStatus.Down && (!UseSelectedInterfaces || adapter.Selected);
                    }
                }
            }
        }
    }
}
