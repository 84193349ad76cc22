// Stand-in for UdpKit, Bolt's transport: IPv4 addresses and endpoints, written from what this
// project calls.
using System;
using System.Linq;
using System.Net;

namespace UdpKit
{
    public readonly record struct UdpIPv4Address(byte Byte3, byte Byte2, byte Byte1, byte Byte0)
    {
        public static readonly UdpIPv4Address Any = default;

        /// <summary>In 10/8, 172.16/12 or 192.168/16.</summary>
        public bool IsPrivate => Byte3 == 10 || (Byte3 == 172 && Byte2 >= 16 && Byte2 < 32) || (Byte3 == 192 && Byte2 == 168);

        /// <summary>Four dotted numbers, or a FormatException.</summary>
        public static UdpIPv4Address Parse(string text)
        {
            var b = text.Split('.').Select(byte.Parse).ToArray();
            if (b.Length != 4) throw new FormatException("Not an IPv4 address: " + text);
            return new UdpIPv4Address(b[0], b[1], b[2], b[3]);
        }

        public override string ToString() => Byte3 + "." + Byte2 + "." + Byte1 + "." + Byte0;
    }

    public readonly record struct UdpEndPoint(UdpIPv4Address Address, ushort Port)
    {
        public static readonly UdpEndPoint Any = default;

        /// <summary>"address:port", or a FormatException.</summary>
        public static UdpEndPoint Parse(string text)
        {
            var colon = text.LastIndexOf(':');
            if (colon < 0) throw new FormatException("No port in " + text);
            return new UdpEndPoint(UdpIPv4Address.Parse(text.Substring(0, colon)), ushort.Parse(text.Substring(colon + 1)));
        }

        internal IPEndPoint ToIP() => new IPEndPoint(new IPAddress(new[] { Address.Byte3, Address.Byte2, Address.Byte1, Address.Byte0 }), Port);

        internal static UdpEndPoint From(IPEndPoint ip) => new UdpEndPoint(UdpIPv4Address.Parse(ip.Address.ToString()), (ushort)ip.Port);

        public override string ToString() => Address + ":" + Port;
    }
}
