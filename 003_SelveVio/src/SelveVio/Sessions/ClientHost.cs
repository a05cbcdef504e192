/*
 * Keeps one static, observable list of client applications. An entry is identified by host name
 * (case-insensitive) together with app name and version. Seen creates or refreshes an entry for
 * each discovery request, and Cleanup removes hosts that have no sessions and have been silent too
 * long. Both lock on ClientHosts itself.
 */
using System.Collections.ObjectModel;
using System.Net;

namespace SelveVio.Sessions;

/// <summary>
/// A client application on a host, as seen by its discovery requests and TCP sessions.
/// </summary>
public class ClientHost
{
    public static ObservableCollection<ClientHost> ClientHosts { get; } = new();

    // Not seen within OfflineAfter (three broadcast periods) means offline; removed by Cleanup after RemoveAfter
    internal static TimeSpan OfflineAfter = TimeSpan.FromSeconds(15);
    internal static TimeSpan RemoveAfter = TimeSpan.FromMinutes(5);

    public string HostName { get; private init; }
    public string FullAppName { get; private init; }
    public List<IPAddress> IPAddresses { get; } = new();
    public int Port { get; private set; }
    public DateTime LastSeenUtc { get; private set; }
    public DateTime LastSeenLocal => LastSeenUtc.ToLocalTime();
    // DateTime.MinValue: the client's endpoint is not permitted by the network settings
    public DateTime ClientEndpointValidUtc { get; private set; } = DateTime.MinValue;
    public ObservableCollection<ClientSession> ClientSessions { get; } = new();

    /// <summary>
    /// While a host has any session it is never offline, however old LastSeenUtc is.
    /// </summary>
    public bool IsOffline(DateTime utc) => ClientSessions.Count == 0 && utc - LastSeenUtc > OfflineAfter;

    internal void Touch() => LastSeenUtc = DateTime.UtcNow;

    internal static ClientHost Seen(tClientInfo clientInfo, IPEndPoint endPoint, bool endpointValid)
    {
        var fullAppName = $"{clientInfo.AppName} {clientInfo.AppVersion}".Trim();
        lock (ClientHosts)
        {
            // The same host name with a different app name or version gives a separate entry.
            var host = ClientHosts.FirstOrDefault(h => string.Equals(h.HostName, clientInfo.ClientName, StringComparison.OrdinalIgnoreCase) && h.FullAppName == fullAppName);
            if (host == null)
                ClientHosts.Add(host = new ClientHost { HostName = clientInfo.ClientName, FullAppName = fullAppName });
            // Addresses are added but never removed. Port always holds the port of the most recent
            // request.
            if (!host.IPAddresses.Contains(endPoint.Address))
                host.IPAddresses.Add(endPoint.Address);
            host.Port = endPoint.Port;
            host.Touch();
            // It uses the same instant as LastSeenUtc, and MinValue marks a request that was not
            // permitted.
            host.ClientEndpointValidUtc = endpointValid ? host.LastSeenUtc : DateTime.MinValue;
            return host;
        }
    }

    public static void Cleanup()
    {
        lock (ClientHosts)
        {
            // Passing now minus RemoveAfter removes hosts silent for more than RemoveAfter plus
            // OfflineAfter, that is 5 min + 15 s = 5 min 15 s with the defaults.
            foreach (var host in ClientHosts.Where(h => h.IsOffline(DateTime.UtcNow - RemoveAfter)).ToArray())
                ClientHosts.Remove(host);
        }
    }
}
