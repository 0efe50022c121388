/*
 * Runs a console loop that drives a modem plug-in by typed commands. It builds the device from the
 * port argument, subscribes a printer to every plug-in event, opens the device, then reads one
 * line at a time from standard input and calls one plug-in member per line. Each command prints
 * the member's result. A ZMException prints its code and message. Any other failure, such as a
 * missing or unparsable argument, prints the command list and the loop carries on. The device is
 * closed after end of input or "quit".
 */
using System;

using CyreZo;

namespace OptionEdgeHost
{
	/// <summary>
	/// The connection manager's part: creates the plug-in for a modem on a port, prints its events,
	/// opens the device, then calls one plug-in member a typed command.
	/// </summary>
	class OptionEdgeHost
	{
		/// <summary>
		/// Printed by the default case and by the catch-all handler, so a mistyped command and a
		/// command with bad arguments give the same help.
		/// </summary>
		private const string COMMANDS = "info, scan, select N, radio on|off, pin X [NEW], lock on|off PIN, changepin OLD NEW, smsc [NUMBER], send PDU, inbox, memory NAME, memories, entries, save INDEX NUMBER NAME, connect APN NUMBER [USER PASSWORD], disconnect, quit";

		static void Main(string[] args)
		{
			if(args.Length != 1)
			{
				Console.Error.WriteLine("Usage: OptionEdgeHost.exe PORT");
				return;
			}

			// The same PCCardModem object is handed to the plug-in and later read by "info", so
			// fields the plug-in fills in show up here.
			PCCardModem device = new PCCardModem();
			device.Port = args[0];
			OptionEdgePlugin plugin = new OptionEdgePlugin(device);
			// Event handlers may run on other threads while the loop waits on input, so their
			// lines can interleave with command output.
			plugin.DeviceInitialized += (type, code, message) => Console.WriteLine("DeviceInitialized " + code + " " + message);
			plugin.SIMSecurityEventOccurred += (type, code, message) => Console.WriteLine("SIMSecurityEventOccurred " + code + " " + message);
			plugin.NetworkSwitched += (type, code, message) => Console.WriteLine("NetworkSwitched " + code + " " + message);
			plugin.NetworkSelected += (type, code, message) => Console.WriteLine("NetworkSelected " + code + " " + message);
			plugin.NetworkStateChanged += (type, code, message, state) => Console.WriteLine("NetworkStateChanged " + code + " " + message + " " + state);
			plugin.SignalStrengthChanged += (type, strength) => Console.WriteLine("SignalStrengthChanged " + strength);
			plugin.ConnectionStateChanged += (type, code, message) => Console.WriteLine("ConnectionStateChanged " + code + " " + message);
			plugin.TrafficOccurred += (type, sent, received) => Console.WriteLine("TrafficOccurred sent " + sent + " received " + received);
			plugin.SMSArrived += (type, messages) => Console.WriteLine("SMSArrived " + String.Join(" ", Array.ConvertAll(messages, sms => sms.PDU)));

			Console.WriteLine("OpenDevice: " + plugin.OpenDevice());
			// Starts empty so "select" before any "scan" indexes out of range and falls to the
			// catch-all, printing the command list.
			Network[] scanned = new Network[0];
			string line;
			// Stops at end of input (ReadLine returns null) or at "quit" with surrounding spaces
			// ignored; both paths reach CloseDevice.
			while((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// Splits on single spaces only, so two spaces in a row yield an empty word, e.g.
				// "select  2" makes w[1] empty and int.Parse fails into the catch-all.
				string[] w = line.Trim().Split(' ');
				try
				{
					switch(w[0])
					{
						case "info":
							// Refreshed first so the device fields printed on the next line are
							// current.
							plugin.RefreshDeviceData();
							Console.WriteLine("Device: " + device.Name + ", " + device.Driver + ", " + device.Manufacturer + ", firmware " + device.Firmware + ", IMEI " + device.IMEINo);
							Console.Write("SIM:");
							// Prints the name of every SIM state flagged true, e.g. "
							// PINRequired".
							foreach(SIMStateType state in Enum.GetValues(typeof(SIMStateType)))
								Console.Write(plugin.SIMStatus.getStatus(state) ? " " + state : "");
							Gen25Network network = (Gen25Network) plugin.Selected;
							Console.WriteLine();
							Console.WriteLine("Network: " + network.Name + " " + plugin.ActiveState + " " + network.SignalStrength + " " + plugin.ModeOfSelection);
							break;
						case "scan":
							scanned = plugin.ScanForNetworks();
							// Stops at the first null slot as well as at the array end, so entries
							// after a null are not listed; the printed index is what "select"
							// takes.
							for(int i = 0; i < scanned.Length && scanned[i] != null; i++)
								Console.WriteLine(i + " " + ((Gen25Network) scanned[i]).Name + " " + ((Gen25Network) scanned[i]).MCC + " " + ((Gen25Network) scanned[i]).MNC + " " + scanned[i].State);
							break;
						case "select":
							Console.WriteLine("SelectNetwork: " + plugin.SelectNetwork(scanned[int.Parse(w[1])]));
							break;
						case "radio":
							// Any word other than "on" switches the radio off.
							plugin.Enabled = w[1] == "on";
							Console.WriteLine("Enabled: " + plugin.Enabled);
							break;
						case "pin":
							// With no second PIN the plug-in gets null rather than an empty
							// string.
							Console.WriteLine("EnterCredentials: " + plugin.EnterCredentials(w[1], w.Length > 2 ? w[2] : null));
							break;
						case "lock":
							Console.WriteLine("EnableCredentials: " + plugin.EnableCredentials(w[1] == "on", w[2]));
							break;
						case "changepin":
							Console.WriteLine("ChangeCredentials: " + plugin.ChangeCredentials(w[1], w[2]));
							break;
						case "smsc":
							// With a number, a fresh SMSSettings holding only that number replaces
							// the plug-in's settings; either way the current centre number is read
							// back.
							if(w.Length > 1)
							{
								SMSSettings settings = new SMSSettings();
								settings.ServiceCentreNo = w[1];
								plugin.Settings = settings;
							}
							Console.WriteLine("Service centre: " + plugin.Settings.ServiceCentreNo);
							break;
						case "send":
							Console.WriteLine("SendSMS reference: " + plugin.SendSMS(w[1]));
							break;
						case "inbox":
							SMSInfo[] inbox = plugin.ReadAllSMS(SMSFlag.All);
							// Tells a null result apart from an empty array; the loop below treats
							// null as no messages.
							Console.WriteLine("ReadAllSMS: " + (inbox == null ? "none read" : inbox.Length + " message(s)"));
							foreach(SMSInfo sms in inbox ?? new SMSInfo[0])
								Console.WriteLine(sms.Index + " " + sms.Status + " " + sms.PDU);
							break;
						case "memory":
							Console.WriteLine("SetActiveMemory: " + plugin.SetActiveMemory(w[1]));
							break;
						case "memories":
							Console.WriteLine("Locations: " + plugin.GetMemorySettings().TotalLocations);
							break;
						case "entries":
							foreach(PhonebookEntry entry in plugin.GetEntries())
								Console.WriteLine(entry.Index + " " + entry.Number + " " + entry.Name);
							break;
						case "save":
							PhonebookEntry newEntry = new PhonebookEntry();
							newEntry.Index = int.Parse(w[1]);
							newEntry.Number = w[2];
							// Joins every word from the fourth on, so "save 5 +100 Main Desk"
							// stores Index 5, Number "+100", Name "Main Desk"; with exactly three
							// words the name is empty.
							newEntry.Name = String.Join(" ", w, 3, w.Length - 3);
							Console.WriteLine("SaveEntry: " + plugin.SaveEntry(newEntry));
							break;
						case "connect":
							Gen25NetworkProfile profile = new Gen25NetworkProfile();
							profile.Name = w[1];
							// The APN word also serves as the profile name.
							profile.NetworkInformation.APN = w[1];
							profile.DialupInformation.PhoneNumber = w[2];
							// Credentials are set only when both user and password are given; a
							// lone user word is ignored.
							if(w.Length > 4)
							{
								profile.UserCredentials.UserName = w[3];
								profile.UserCredentials.Password = w[4];
							}
							Console.WriteLine("Connect: " + plugin.Connect(profile) + ", IP address " + plugin.ConnectInfo.IPAddress);
							break;
						case "disconnect":
							Console.WriteLine("Disconnect: " + plugin.Disconnect());
							break;
						default:
							Console.WriteLine("Commands: " + COMMANDS);
							break;
					}
				}
				catch(ZMException fault)
				{
					// Listed before the general catch so ZMException and all its subclasses report
					// their numeric code.
					Console.WriteLine("Error " + fault.Code + ": " + fault.Message);
				}
				catch(Exception)
				{
					Console.WriteLine("Commands: " + COMMANDS);
				}
			}
			Console.WriteLine("CloseDevice: " + plugin.CloseDevice());
		}
	}
}
