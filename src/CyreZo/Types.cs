/*
 * Shared plug-in types: event delegates, the enums they carry, device and network records, SIM
 * state flags and SMS records. SIMStateTypes keeps one boolean per SIMStateType, indexed by the
 * enum's value. Gen3Network derives from Gen25Network, so the networks the modem layer builds pass
 * the host's Gen25Network casts.
 */
using System;

namespace CyreZo
{
	/// <summary>
	/// Every event delegate takes the network type first, so one handler signature can serve
	/// several network kinds.
	/// </summary>
	public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);
	public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType newState);
	public delegate void SignalStrengthDelegate(NetworkType networkType, SignalStrengthType signalStrength);
	public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);
	public delegate void SMSArrivedDelegate(NetworkType networkType, SMSInfo[] messages);

	public enum NetworkType { WAN }
	public enum NetworkStateType { STATE_UNKNOWN, STATE_REGISTERED, STATE_UNAVAILABLE, STATE_FORBIDDEN }
	/// <summary>
	/// Five steps; ATBasedModem.Rssi maps a modem reading onto these values 0 to 4.
	/// </summary>
	public enum SignalStrengthType { ZERO, TWENTY_FIVE, FIFTY, SEVENTY_FIVE, HUNDRED }
	public enum NetworkSelectionMode { Auto, Manual }
	public enum SIMStateType { NotFound, Locked, PINRequired, PUKRequired, Ready }
	public enum SMSFlag { All }
	public enum ATCommandType { READ, WRITE }

	public class Device
	{
		public string Name = "";
		public string DescriptiveName = "";
		public string Driver = "";
	}

	public class PCCardModem : Device
	{
		public string Port = "";
		public string IMEINo = "";
		public string Manufacturer = "";
		public string Firmware = "";
	}

	public class Network
	{
		public NetworkStateType State = NetworkStateType.STATE_UNKNOWN;
		public NetworkType TypeOfNetwork = NetworkType.WAN;
	}

	public class Gen25Network : Network
	{
		public string Name = "";
		public string MCC = "";
		public string MNC = "";
		public SignalStrengthType SignalStrength = SignalStrengthType.ZERO;
	}

	public class Gen3Network : Gen25Network
	{
	}

	public class SIMStateTypes
	{
		/// <summary>
		/// Five slots for the five SIMStateType values; a cast value outside 0 to 4 throws
		/// IndexOutOfRangeException in getStatus and setStatus.
		/// </summary>
		private bool[] states = new bool[5];

		/// <summary>
		/// Builds a new instance on every read, so changing the returned flags never affects
		/// another caller.
		/// </summary>
		public static SIMStateTypes NOT_FOUND
		{
			get
			{
				SIMStateTypes notFound = new SIMStateTypes();
				notFound.setStatus(SIMStateType.NotFound, true);
				return notFound;
			}
		}

		public bool getStatus(SIMStateType state)
		{
			return states[(int) state];
		}

		public void setStatus(SIMStateType state, bool value)
		{
			states[(int) state] = value;
		}
	}

	public class SMSSettings
	{
		public string ServiceCentreNo = "";
	}

	public class SMSInfo
	{
		public int Index;
		public int Status;
		public string PDU = "";
	}

	public class CurrentConnectionInfo
	{
		public string IPAddress = "";
	}

	public class BandsCollection
	{
	}
}
