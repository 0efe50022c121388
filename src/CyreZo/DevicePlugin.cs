/*
 * Defines the plug-in contract. An abstract base keeps the device and a few state fields for
 * subclasses and declares the open, close, pause, resume and refresh lifecycle. Separate
 * interfaces each group one capability: connection, network selection, radio, SIM security,
 * network state, signal strength, network switching, SMS and phonebook. Their events use the
 * delegate types from Types.cs, and the host calls members of several of these interfaces on the
 * one plug-in object.
 */
using System;

namespace CyreZo
{
	/// <summary>
	/// A device plug-in of the connection manager: it opens, drives and closes one device.
	/// </summary>
	public abstract class DevicePlugin
	{
		/// <summary>
		/// Set only by the constructor; subclasses share this one device object with whoever
		/// created it.
		/// </summary>
		protected Device device;
		protected bool isReady = false;
		protected bool enabled = false;
		protected bool isCriticalActRunning = false;
		protected string profileName = "";
		protected Profile zmProfile = null;

		/// <summary>
		/// Stores the reference as given, without copying or checking it.
		/// </summary>
		protected DevicePlugin(Device device)
		{
			this.device = device;
		}

		public abstract event StateChangedDelegate DeviceInitialized;
		public abstract bool OpenDevice();
		public abstract bool CloseDevice();
		public abstract bool PauseProcess();
		public abstract bool ResumeProcess();
		public abstract void RefreshDeviceData();
	}

	public interface IConnection
	{
		event StateChangedDelegate ConnectionStateChanged;
		event TrafficOccurredDelegate TrafficOccurred;
		/// <summary>
		/// Read by the host right after Connect to print the IP address.
		/// </summary>
		CurrentConnectionInfo ConnectInfo { get; }
		bool Connect(Profile profile);
		bool Disconnect();
		bool AbortConnection();
	}

	public interface INetworkSelection
	{
		event StateChangedDelegate NetworkSelected;
		Network[] ScanForNetworks();
		/// <summary>
		/// The host casts this to Gen25Network to read its name and signal strength.
		/// </summary>
		Network Selected { get; }
		NetworkSelectionMode ModeOfSelection { get; set; }
		bool SelectNetwork(Network newNetwork);
	}

	public interface IRadio
	{
		bool Enabled { get; set; }
	}

	public interface ISIM
	{
		event StateChangedDelegate SIMSecurityEventOccurred;
		/// <summary>
		/// One object holding a flag for each SIMStateType, read with getStatus.
		/// </summary>
		SIMStateTypes SIMStatus { get; set; }
		bool EnableCredentials(bool enabled, string pinValue);
		bool EnterCredentials(string currentPINPUK, string newPIN);
		bool ChangeCredentials(string currentPIN, string newPIN);
	}

	public interface INetworkState
	{
		event NetworkStateChangedDelegate NetworkStateChanged;
		NetworkStateType ActiveState { get; set; }
	}

	public interface IWirelessNetworkState
	{
		event SignalStrengthDelegate SignalStrengthChanged;
	}

	public interface ISwitchableNetwork
	{
		event StateChangedDelegate NetworkSwitched;
		bool SwitchNetwork(NetworkType newNetworkType);
		NetworkType ActiveType { get; }
	}

	public interface ISMS
	{
		event SMSArrivedDelegate SMSArrived;
		SMSSettings Settings { get; set; }
		bool SupportsPDU { get; }
		bool ConfigureSMS();
		bool DeleteSMS(int index);
		bool DeleteAllSMS(int index, SMSFlag flagValue);
		SMSInfo ReadSMS(int index);
		SMSInfo[] ReadAllSMS(SMSFlag flagValue);
		/// <summary>
		/// Two send paths: one from a prepared SMSInfo, one from a PDU string as the host's "send"
		/// passes; both return an int the host prints as the message reference.
		/// </summary>
		int SendSMS(SMSInfo newMessage);
		int SendSMS(string newSMS);
	}

	public interface IPhonebook
	{
		bool SetActiveMemory(string memory);
		PhonebookMemory GetMemorySettings();
		bool SaveEntry(PhonebookEntry newEntry);
		bool DeleteEntry(int index);
		/// <summary>
		/// The host enumerates the returned collection directly, so an empty collection prints
		/// nothing.
		/// </summary>
		PhonebookCollection GetEntries();
	}
}
