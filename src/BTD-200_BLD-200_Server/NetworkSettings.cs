/*
 * Holds the server's network configuration: NetworkSettings carries global broadcast port,
 * connection port and no-broadcast values along with a list of Subnet entries. Each Subnet pairs
 * its own port and no-broadcast values with matching Override flags.
 */
using System.Collections.Generic;
using System.Net;

namespace BRATEVEL.XMLServerSettings
{
    public class Subnet
    {
        public IPAddress IPAddress { get; set; }
        public bool OverrideDefaultBroadcastPort { get; set; }
        public bool OverrideDefaultConnectionPort { get; set; }
        public bool OverrideDefaultNoBroadcast { get; set; }
        public int BroadcastPort { get; set; }
        public int ConnectionPort { get; set; }
        public bool NoBroadcast { get; set; }

        public Subnet() { }

        public Subnet(IPAddress iPAddress, bool overrideDefaultBroadcastPort, bool overrideDefaultConnectionPort, bool overrideDefaultNoBroadcast, int broadcastPort, int connectionPort, bool noBroadcast)
        {
            IPAddress = iPAddress;
            OverrideDefaultBroadcastPort = overrideDefaultBroadcastPort;
            OverrideDefaultConnectionPort = overrideDefaultConnectionPort;
            OverrideDefaultNoBroadcast = overrideDefaultNoBroadcast;
            BroadcastPort = broadcastPort;
            ConnectionPort = connectionPort;
            NoBroadcast = noBroadcast;
        }

        /// <summary>
        /// Copy constructor. The address is rebuilt from its bytes so the copy does not share the
        /// source's IPAddress instance; an IPv6 scope ID is not carried over. A null subnet or null
        /// IPAddress throws NullReferenceException.
        /// </summary>
        public Subnet(Subnet subnet)
        {
            IPAddress = new IPAddress(subnet.IPAddress.GetAddressBytes());
            OverrideDefaultBroadcastPort = subnet.OverrideDefaultBroadcastPort;
            OverrideDefaultConnectionPort = subnet.OverrideDefaultConnectionPort;
            OverrideDefaultNoBroadcast = subnet.OverrideDefaultNoBroadcast;
            BroadcastPort = subnet.BroadcastPort;
            ConnectionPort = subnet.ConnectionPort;
            NoBroadcast = subnet.NoBroadcast;
        }
    }

    /// <summary>
    /// As a struct, assigning it copies the flags and ports, but both copies still point at the
    /// same UserSelectedSubnets list.
    /// </summary>
    public struct NetworkSettings
    {
        public bool AutoChooseSubnet;
        public bool UseAllSubnets;
        public bool NoBroadcasts;
        public int BroadcastPort;
        public int ConnectionPort;
        /// <summary>
        /// Null in a default-constructed struct, so check for null before iterating.
        /// </summary>
        public List<Subnet> UserSelectedSubnets;

        public NetworkSettings(bool autoChooseSubnet, bool useAllSubnets, bool noBroadcasts, int broadcastPort, int connectionPort, List<Subnet> userSelectedSubnets)
        {
            AutoChooseSubnet = autoChooseSubnet;
            UseAllSubnets = useAllSubnets;
            NoBroadcasts = noBroadcasts;
            BroadcastPort = broadcastPort;
            ConnectionPort = connectionPort;
            // Stores the caller's list reference as is; later changes to that list show up here.
            UserSelectedSubnets = userSelectedSubnets;
        }
    }
}
