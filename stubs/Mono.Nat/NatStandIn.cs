// Stand-in for the router's port-mapping library: this machine is its own router.
// Discovery finds one device at once, its external address is 127.0.0.1, and port maps
// are only remembered and removed here. No packet leaves the machine.
using System;
using System.Collections.Generic;
using System.Net;

namespace Mono.Nat
{
	public enum Protocol
	{
		Tcp
	}

	public class Mapping
	{
		public Mapping(Protocol protocol, int privatePort, int publicPort)
		{
			this.Protocol = protocol;
			this.PrivatePort = privatePort;
			this.PublicPort = publicPort;
		}

		internal Protocol Protocol { get; private set; }

		internal int PrivatePort { get; private set; }

		public int PublicPort { get; private set; }
	}

	public interface INatDevice
	{
		IPAddress GetExternalIP();

		Mapping GetSpecificMapping(Protocol protocol, int publicPort);

		void CreatePortMap(Mapping mapping);

		void DeletePortMap(Mapping mapping);
	}

	public class DeviceEventArgs : EventArgs
	{
		public DeviceEventArgs(INatDevice device)
		{
			this.Device = device;
		}

		public INatDevice Device { get; private set; }
	}

	public static class NatUtility
	{
		private static readonly LoopbackRouter router = new LoopbackRouter();

		public static event EventHandler<DeviceEventArgs> DeviceFound;

		public static event EventHandler<DeviceEventArgs> DeviceLost;

		// The one device is found at once, on the caller's thread.
		public static void StartDiscovery()
		{
			EventHandler<DeviceEventArgs> handlers = DeviceFound;
			if (handlers != null)
			{
				handlers(null, new DeviceEventArgs(router));
			}
		}

		private class LoopbackRouter : INatDevice
		{
			private readonly Dictionary<(Protocol, int), Mapping> mappings = new Dictionary<(Protocol, int), Mapping>();

			/// <summary>
			/// The real library asks the router over the network for its public address. This one
			/// always answers with the loopback address, with no network traffic.
			/// </summary>
			public IPAddress GetExternalIP()
			{
				return IPAddress.Loopback;
			}

			public Mapping GetSpecificMapping(Protocol protocol, int publicPort)
			{
				lock (mappings)
				{
					Mapping mapping;
					if (mappings.TryGetValue((protocol, publicPort), out mapping))
					{
						return mapping;
					}
				}
				return new Mapping(protocol, -1, -1);
			}

			/// <summary>
			/// The real library asks the router to open the port. Here the mapping is only kept in
			/// memory under its protocol and public port. A second mapping of the same public port
			/// replaces the first if the private ports match, and throws otherwise.
			/// </summary>
			public void CreatePortMap(Mapping mapping)
			{
				lock (mappings)
				{
					Mapping existing;
					if (mappings.TryGetValue((mapping.Protocol, mapping.PublicPort), out existing)
						&& existing.PrivatePort != mapping.PrivatePort)
					{
						throw new InvalidOperationException("Port " + mapping.PublicPort + " is already mapped.");
					}
					mappings[(mapping.Protocol, mapping.PublicPort)] = mapping;
				}
			}

			public void DeletePortMap(Mapping mapping)
			{
				lock (mappings)
				{
					if (!mappings.Remove((mapping.Protocol, mapping.PublicPort)))
					{
						throw new InvalidOperationException("Port " + mapping.PublicPort + " is not mapped.");
					}
				}
			}
		}
	}
}
