/*
 * Turns a text block of IPv4 or IPv6 addresses into inclusive lower and upper bounds held as
 * network-order byte arrays, and tests addresses against them. The block is written either as
 * base/prefix or as two addresses joined by a dash. TryParse is the only way to build an instance
 * and always leaves first not above last. InRange maps IPv4-in-IPv6 input, then compares bytes
 * through Compare, which orders arrays as big-endian unsigned numbers.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Storage.Server.Common.Utilities
{
    /// <summary>
    /// A block of IP addresses written as a network ("192.168.0.0/16", "fd00::/8") or as a range of
    /// two addresses ("10.0.0.1-10.0.0.50").
    /// </summary>
    public sealed class IpRange
    {
        /// <summary>
        /// Inclusive lower bound, 4 bytes for IPv4 and 16 for IPv6; _last is the inclusive upper
        /// bound of the same length.
        /// </summary>
        private readonly byte[] _first;
        private readonly byte[] _last;
        private readonly AddressFamily _family;

        private IpRange(IPAddress first, IPAddress last)
        {
            _family = first.AddressFamily;
            _first = first.GetAddressBytes();
            _last = last.GetAddressBytes();
        }

        /// <summary>
        /// Reads a network or a range; false for a single address or anything else.
        /// </summary>
        public static bool TryParse(string value, out IpRange range)
        {
            range = null;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string text = value.Trim();
            if (text.Contains('/'))
            {
                int slash = text.IndexOf('/');
                if (!IPAddress.TryParse(text.Substring(0, slash).Trim(), out IPAddress baseAddress)
                    || !int.TryParse(text.Substring(slash + 1).Trim(), out int prefixLength))
                    return false;

                byte[] first = baseAddress.GetAddressBytes();
                // The prefix must fit the address width, 0 to 32 for IPv4 or 0 to 128 for IPv6; /0
                // spans the whole family.
                if (prefixLength < 0 || prefixLength > first.Length * 8)
                    return false;

                byte[] last = (byte[])first.Clone();
                int hostBits = first.Length * 8 - prefixLength;
                for (int bit = 0; bit < hostBits; bit++)
                {
                    int index = last.Length - 1 - bit / 8;
                    first[index] &= (byte)~(1 << (bit % 8));
                    last[index] |= (byte)(1 << (bit % 8));
                }

                range = new IpRange(new IPAddress(first), new IPAddress(last));
                return true;
            }

            int dash = text.IndexOf('-');
            // Negative means no dash and zero means the text starts with one; both fail, so a lone
            // address is refused.
            if (dash <= 0)
                return false;

            if (!IPAddress.TryParse(text.Substring(0, dash).Trim(), out IPAddress start)
                || !IPAddress.TryParse(text.Substring(dash + 1).Trim(), out IPAddress end)
                || start.AddressFamily != end.AddressFamily)
                return false;

            if (Compare(start.GetAddressBytes(), end.GetAddressBytes()) > 0)
                (start, end) = (end, start);

            range = new IpRange(start, end);
            return true;
        }

        /// <summary>
        /// True when the address lies in the block; an IPv4 address written as IPv6 counts as IPv4.
        /// </summary>
        public bool InRange(IPAddress address)
        {
            if (address == null)
                return false;

            if (address.IsIPv4MappedToIPv6 && _family == AddressFamily.InterNetwork)
                address = address.MapToIPv4();

            if (address.AddressFamily != _family)
                return false;

            byte[] bytes = address.GetAddressBytes();
            return Compare(bytes, _first) >= 0 && Compare(bytes, _last) <= 0;
        }

        /// <summary>
        /// The first differing byte decides; equal common prefixes fall back to length, which never
        /// differs in InRange because the families already match.
        /// </summary>
        private static int Compare(byte[] left, byte[] right)
        {
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                if (left[i] != right[i])
                    return left[i].CompareTo(right[i]);
            }

            return left.Length.CompareTo(right.Length);
        }
    }
}
