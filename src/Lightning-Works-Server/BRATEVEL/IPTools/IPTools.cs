/*
 * Static helpers for IPv4 and IPv6 address arithmetic. They test whether an address falls inside a
 * prefix written as "address/length", mask an address down to its network address, read an
 * adapter's prefix length, and classify IPv4 addresses as link-local or private. Both classifiers
 * use GetNetworkAddress to mask the address and then compare the result with a fixed network. The
 * methods share no state.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BRATEVEL.IPTools
{
    class IPTools
    {
        public static bool IsInSubnet(string ipAddress, string subnetMask)
        {
            IPAddress address = IPAddress.Parse(ipAddress);
            var pos = subnetMask.IndexOf("/");
            if (pos == -1)
            {
                throw new NotSupportedException("Only SubNetMasks with a given prefix length are supported.");
            }
            IPAddress network = IPAddress.Parse(subnetMask.Substring(0, pos));

            if (network.AddressFamily != address.AddressFamily)
            {
                return false;
            }
            int length = int.Parse(subnetMask.Substring(pos + 1));
            if (network.AddressFamily == AddressFamily.InterNetwork)
            {
                //IPv4
                byte[] bytes = network.GetAddressBytes();
                // Reversed so the first octet lands in the high-order byte when BitConverter reads
                // little-endian, which lets the shifted mask keep the leading bits.
                Array.Reverse(bytes);
                uint mask1 = BitConverter.ToUInt32(bytes, 0);

                bytes = address.GetAddressBytes();
                Array.Reverse(bytes);
                uint ip = BitConverter.ToUInt32(bytes, 0);

                // Length 0 is special-cased to an all-zero mask, so every IPv4 address matches.
                uint mask2 = length <= 0 ? 0 : 0xffffffff << (32 - length);
                return ((mask1 & mask2) == (ip & mask2));
            }
            if (network.AddressFamily == AddressFamily.InterNetworkV6)
            {
                //IPv6
                BitArray mask1 = new BitArray(network.GetAddressBytes());
                BitArray mask2 = new BitArray(address.GetAddressBytes());
                if (mask1.Length != mask2.Length)
                {
                    throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");
                }
                for (var i = 0; i <= length - 1; i++)
                {
                    // BitArray holds each byte lowest bit first: i ^ 7 is the i-th bit from the most significant
                    if (mask2[i ^ 7] != mask1[i ^ 7])
                    {
                        return false;
                    }
                }
                return true;
            }
            throw new NotSupportedException("Only InterNetworkV6 or InterNetwork address families are supported.");
        }


        // Defined IP Address ranges in:
        // http://www.arin.net/knowledge/address_filters.html
        
        public static bool IsIPv4LinkLocal(IPAddress iPAddress)
        {
            if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                //IPv4
                IPAddress linkLocalIP = GetNetworkAddress(iPAddress, 16);
                IPAddress linkLocalIPNetwork = new IPAddress(new byte[] { 169, 254, 0, 0 });
                if (linkLocalIPNetwork.Equals(linkLocalIP))
                {
                    return true;
                }

                return false;
            }
            throw new NotSupportedException("Only InterNetwork address families are supported.");
        }

        public static bool IsIPv4Private(IPAddress iPAddress)
        {
            if (iPAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                //IPv4
                // Class C
                IPAddress privateIP = GetNetworkAddress(iPAddress, 16);
                IPAddress privateIPNetwork = new IPAddress(new byte[] { 192, 168, 0, 0 });
                if (privateIPNetwork.Equals(privateIP))
                {
                    return true;
                }
                // Class B
                privateIP = GetNetworkAddress(iPAddress, 12);
                privateIPNetwork = new IPAddress(new byte[] { 172, 16, 0, 0 });
                if (privateIPNetwork.Equals(privateIP))
                {
                    return true;
                }
                // Class A
                privateIP = GetNetworkAddress(iPAddress, 8);
                privateIPNetwork = new IPAddress(new byte[] { 10, 0, 0, 0 });
                if (privateIPNetwork.Equals(privateIP))
                {
                    return true;
                }

                return false;
            }
            throw new NotSupportedException("Only InterNetwork address families are supported.");
        }

        // Prefix length of an adapter address: from the IPv4 mask for IPv4 (Mono does not give PrefixLength there)
        public static int GetPrefixLength(UnicastIPAddressInformation unicastAddress)
        {
            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
            {
                int prefixBits = 0;
                foreach (byte maskByte in unicastAddress.IPv4Mask.GetAddressBytes())
                {
                    for (int bit = 0x80; (maskByte & bit) != 0; bit >>= 1)
                    {
                        prefixBits++;
                    }
                }
                return prefixBits;
            }
            return unicastAddress.PrefixLength;
        }

        public static IPAddress GetNetworkAddress(IPAddress iPAddress, int prefixBits)
        {
            if (iPAddress.AddressFamily == AddressFamily.InterNetworkV6 ||
                iPAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                // Keep the prefix bits, most significant bit first, and clear the rest
                byte[] iPBytes = iPAddress.GetAddressBytes();
                for (var i = prefixBits; i < iPBytes.Length * 8; i++)
                {
                    iPBytes[i / 8] &= (byte)~(0x80 >> (i % 8));
                }

                return new IPAddress(iPBytes);
            }
            throw new NotSupportedException("Only InterNetworkV6 or InterNetwork address families are supported.");
        }
    }
}
