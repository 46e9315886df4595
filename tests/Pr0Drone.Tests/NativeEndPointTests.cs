/*
 * Checks that NativeEndPoint reads the port, the address and the IPv6 scope out of raw
 * socket-address bytes.
 */
namespace Pr0Drone.Tests
{
    using System.Net;
    using Xunit;

    public class NativeEndPointTests
    {
        [Fact]
        public void ReadsIPv4AndIPv6SocketAddresses()
        {
            var ipv4 = new NativeEndPoint(new byte[] { 2, 0, 0x1F, 0x90, 127, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8080), ipv4);

            var sockaddr6 = new byte[28];
            sockaddr6[0] = 10;
            sockaddr6[2] = 0x01;
            sockaddr6[3] = 0xBB;
            byte[] address = IPAddress.Parse("fe80::1").GetAddressBytes();
            address.CopyTo(sockaddr6, 8);
            // The address sits at offset 8 and the scope id at 24, and port bytes 0x01BB give 443.
            sockaddr6[24] = 3;
            var ipv6 = new NativeEndPoint(sockaddr6);
            Assert.Equal(443, ipv6.Port);
            Assert.Equal(IPAddress.Parse("fe80::1%3"), ipv6.Address);
            Assert.Equal(3, ipv6.Address.ScopeId);
        }
    }
}
