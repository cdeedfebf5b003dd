using System;
using System.Net;
using System.Net.Sockets;
using Quasar.Compiler;

namespace Quasar.Remoting
{
	public static class IPAddressExtensions
	{
		/// <summary>
		/// Returns the broadcast address for the given address and subnet mask.
		/// </summary>
		public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask) {
			// IPv4 and IPv6 give 4- and 16-byte arrays, so the address and the mask must belong to
			// the same family.
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if(ipAdressBytes.Length != subnetMaskBytes.Length)
				throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++) {
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
			}
			return new IPAddress(broadcastAddress);
		}

		/// <summary>
		/// Returns the network address for the given address and subnet mask.
		/// </summary>
		public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask) {
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if(ipAdressBytes.Length != subnetMaskBytes.Length)
				throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++) {
				broadcastAddress[i] = (byte)(ipAdressBytes[i] & subnetMaskBytes[i]);
			}
			return new IPAddress(broadcastAddress);
		}

		/// <summary>
		/// Determines if the given IP addresses share the same network.
		/// </summary>
		public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask) {
			// Addresses from different families are never in the same subnet. This check also
			// keeps GetNetworkAddress from throwing when one of them does not match the mask's
			// length.
			if (address.AddressFamily != address2.AddressFamily)
				return false;

			IPAddress network1 = GetNetworkAddress(address, subnetMask);
			IPAddress network2 = GetNetworkAddress(address2, subnetMask);

			return network1.Equals(network2);
		}
	}
}
