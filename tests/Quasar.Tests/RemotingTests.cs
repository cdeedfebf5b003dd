using System.Net;
using Quasar.Remoting;
using Xunit;

namespace Quasar.Tests
{
	public class RemotingTests
	{
		[Fact]
		public void SubnetRulesOfTheServerFilter()
		{
			var mask = IPAddress.Parse("255.255.255.0");
			Assert.Equal(IPAddress.Parse("192.0.2.255"), IPAddress.Parse("192.0.2.17").GetBroadcastAddress(mask));
			Assert.True(IPAddress.Parse("192.0.2.17").IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
			Assert.False(IPAddress.Parse("192.0.3.17").IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
			Assert.False(IPAddress.IPv6Loopback.IsInSameSubnet(IPAddress.Parse("192.0.2.200"), mask));
		}
	}
}
