/*
 * Feeds hand-built control packets straight into VpnProxySite.HandleControlPacket and reads the
 * JSON-RPC text and route changes from a RecordingTun. Each packet starts with 250, then a second
 * byte that differs between the plain (7), route (5) and fragment (8) packets built here, then a
 * big-endian two-byte length of everything after the first four bytes. The constructor connects
 * the site without gateways so it has a device to report to.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Shared.Proxy;
using Shared.Vpn;
using Xunit;

namespace Shared.Tests.Proxy
{
    public class HandleControlPacketTests
    {
        private readonly RecordingTun _tun = new RecordingTun();
        private readonly VpnProxySite _site;

        public HandleControlPacketTests()
        {
            _site = new VpnProxySite(new VpnSite
            {
                Name = "s", Ip4 = "100.64.0.2", Ip6 = "fd00::2", EntitlementBasedRouting = true,
                Routes = new List<string> { "10.9.0.0/16" }, ExcludedRoutes = new List<string>(), Gateways = new List<VpnGateway>()
            });
            // With no gateway Connect only attaches the device (and reports Down).
            Assert.False(_site.Connect(null, null, _tun));
        }

        private void Feed(byte[] packet) => _site.HandleControlPacket(packet, packet.Length, checkHeader: true);

        [Theory]
        [InlineData(3, true)]
        [InlineData(2, false)]
        [InlineData(4, false)]
        public void HeaderLengthMustMatchThePacket(int declared, bool delivered)
        {
            // Seven bytes, four of them header, leave three (0, '{', '}'), so only a declared
            // length of 3 delivers "{}"; 2 and 4 deliver nothing.
            Feed(new byte[] { 250, 7, 0, (byte)declared, 0, (byte)'{', (byte)'}' });
            Assert.Equal(delivered ? new[] { "{}" } : new string[0], _tun.Messages.ToArray());
        }

        /// <summary>
        /// Each route is a family byte (4, 6, or 9 when the address does not parse), a
        /// prefix-length byte and the address bytes; the length counts the body plus the flag byte
        /// at offset 4, which is 2 for a zlib body.
        /// </summary>
        private static byte[] Routes(bool zlib, params string[] entries)
        {
            var body = new MemoryStream();
            foreach (var entry in entries)
            {
                var parts = entry.Split('/');
                var address = IPAddress.TryParse(parts[0], out var ip) ? ip.GetAddressBytes() : new byte[4];
                body.WriteByte(ip == null ? (byte)9 : (byte)(address.Length == 4 ? 4 : 6));
                body.WriteByte(byte.Parse(parts[1]));
                body.Write(address);
            }
            var data = body.ToArray();
            if (zlib)
            {
                var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                {
                    z.Write(data);
                }
                data = packed.ToArray();
            }
            var packet = new byte[] { 250, 5, (byte)((data.Length + 1) >> 8), (byte)(data.Length + 1), (byte)(zlib ? 2 : 0) };
            return packet.Concat(data).ToArray();
        }

        [Fact]
        public void RoutesAreFilteredAndDiffed()
        {
            Feed(Routes(false, "10.1.0.0/16", "10.1.0.0/16", "10.9.0.0/16", "127.0.0.0/8", "169.254.0.0/16", "224.0.0.0/4",
                "8.8.8.0/0", "2a00:1450::/32", "fe80::/10", "::1/128", "ff02::/16"));
            Assert.Equal(new[] { "add 10.1.0.0/16", "add 2a00:1450::/32" }, _tun.Routes.ToArray());

            // Compressed; an unknown family stops parsing, routes before it still count.
            Feed(Routes(true, "10.2.0.0/16", "10.9.0.0/16", "bad/8", "10.4.0.0/16"));
            Assert.Equal(new[] { "add 10.1.0.0/16", "add 2a00:1450::/32", "remove 10.1.0.0/16", "remove 2a00:1450::/32", "add 10.2.0.0/16" }, _tun.Routes.ToArray());
        }

        /// <summary>
        /// The length is count + 6: the two bytes at offset 4 plus the four-byte big-endian count
        /// of bytes still to come, then count bytes of data.
        /// </summary>
        private static byte[] Fragment(byte[] data, int offset, int count, uint left)
        {
            var packet = new byte[10 + count];
            packet[0] = 250;
            packet[1] = 8;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(count + 6));
            packet[4] = 7;
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(6), left);
            Array.Copy(data, offset, packet, 10, count);
            return packet;
        }

        [Theory]
        [InlineData("in order")]
        [InlineData("out of order")]
        [InlineData("too short")]
        [InlineData("overflow")]
        public void FragmentsAreReassembledOnlyInOrder(string before)
        {
            var json = "{\"jsonrpc\":\"2.0\",\"method\":\"m\",\"params\":\"" + new string('a', 100000) + "\"}";
            var data = Encoding.ASCII.GetBytes(json);
            // 65529 + 6 = 65535, the largest value the two-byte length holds, so the first
            // fragment is as large as one packet allows.
            var first = 65529;
            var second = data.Length - first;
            // Each broken prefix must be dropped without delivering anything or spoiling the good
            // pair after it: a follow-up of the wrong size, one of only 3 bytes, or a remaining
            // count near uint.MaxValue.
            var broken = before switch
            {
                "out of order" => new[] { Fragment(data, 0, first, (uint)second), Fragment(data, first, 1000, 0) },
                "too short" => new[] { Fragment(data, 0, first, (uint)second), Fragment(data, first, 3, 0) },
                "overflow" => new[] { Fragment(data, 0, 100, 0xfffffff0) },
                _ => new byte[0][]
            };
            foreach (var packet in broken.Concat(new[] { Fragment(data, 0, first, (uint)second), Fragment(data, first, second, 0) }))
            {
                Feed(packet);
            }
            Assert.Equal(new[] { json }, _tun.Messages.ToArray());
        }
    }
}
