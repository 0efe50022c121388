// Stand-in for Windows RAS (Remote Access Service) dial-up, which this machine lacks. The dial-up
// connection is played by this machine's loopback interface: its IPv4 address is the connection's
// address, and its byte counters since connecting are the connection's traffic.
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using CyreZo;

namespace ZMUtilities
{
	public class RASConnection : IDisposable
	{
		private NetworkInterface link;
		private Timer trafficTimer;
		private long sentAtConnect, receivedAtConnect;

		public event TrafficOccurredDelegate TrafficOccurred;

		/// <summary>
		/// Nothing is dialled. The entry name, the credentials and every part of the dial-up
		/// information except the number are ignored, unlike a real RAS dial.
		/// </summary>
		public void ConnectSync(string entryName, DialupInformation dialup, UserCredentials credentials)
		{
			if(dialup.PhoneNumber.Trim().Length == 0)
				throw new InvalidOperationException("No number to dial.");
			if(link != null)
				throw new InvalidOperationException("Already connected.");

			foreach(NetworkInterface face in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(face.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					link = face;
			}

			IPv4InterfaceStatistics counters = link.GetIPv4Statistics();
			sentAtConnect = counters.BytesSent;
			receivedAtConnect = counters.BytesReceived;
			trafficTimer = new Timer(new TimerCallback(onTimer), link, 1000, 1000);
		}

		private void onTimer(object state)
		{
			IPv4InterfaceStatistics counters = ((NetworkInterface) state).GetIPv4Statistics();
			TrafficOccurredDelegate traffic = TrafficOccurred;
			if(traffic != null)
				traffic(NetworkType.WAN, (int) (counters.BytesSent - sentAtConnect), (int) (counters.BytesReceived - receivedAtConnect));
		}

		public void GetConnectionInfo(ref string ipAddress)
		{
			foreach(UnicastIPAddressInformation address in link.GetIPProperties().UnicastAddresses)
			{
				if(address.Address.AddressFamily == AddressFamily.InterNetwork)
					ipAddress = address.Address.ToString();
			}
		}

		public void Disconnect(bool wait)
		{
			if(link == null)
				throw new InvalidOperationException("Not connected.");
			Dispose();
		}

		public void Dispose()
		{
			if(trafficTimer != null)
				trafficTimer.Dispose();
			trafficTimer = null;
			link = null;
		}
	}
}
