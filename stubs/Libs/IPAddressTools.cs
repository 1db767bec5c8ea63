// Stand-in for the IPAddressTools library: RangeFinder.GetIPRange, every IPv4 address from the first
// to the last, inclusive, as strings.
using System.Collections.Generic;
using System.Net;

namespace IPAddressTools
{
    public class RangeFinder
    {
        public IEnumerable<string> GetIPRange(IPAddress startIP, IPAddress endIP)
        {
            uint first = ToUInt(startIP), last = ToUInt(endIP);
            for (ulong ip = first; ip <= last; ip++)
            {
                yield return new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }).ToString();
            }
        }

        private static uint ToUInt(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }
    }
}
