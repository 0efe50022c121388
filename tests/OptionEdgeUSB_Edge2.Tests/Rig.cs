using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

using CyreZo;
using ModemSimulator;

namespace OptionEdgeUSB_Edge2.Tests
{
	/// <summary>
	/// A simulated modem, a PCCardModem on its port and the plug-in, joined as the host joins them;
	/// the plug-in's events are recorded as text ("NetworkStateChanged 10602 STATE_REGISTERED").
	/// </summary>
	public class Rig : IDisposable
	{
		public SimulatedModem Modem;
		public PCCardModem Device = new PCCardModem();
		public OptionEdgePlugin Plugin;
		private List<string> events = new List<string>();

		public Rig(string pin = null, params string[] sms)
		{
			// Each rig gets its own link path, so tests running at once never share a port.
			Device.Port = Path.Combine(Path.GetTempPath(), "edge-" + Guid.NewGuid().ToString("N"));
			Modem = new SimulatedModem(Device.Port, pin, sms);
		}

		//A new plug-in on the device, opened (the one before closed)
		public bool Open()
		{
			// The plug-in from before lets go of the port before a new one opens it.
			if(Plugin != null)
				Plugin.CloseDevice();
			Plugin = new OptionEdgePlugin(Device);
			Plugin.DeviceInitialized += (type, code, message) => record("DeviceInitialized " + code);
			Plugin.SIMSecurityEventOccurred += (type, code, message) => record("SIMSecurityEventOccurred " + code);
			Plugin.NetworkSwitched += (type, code, message) => record("NetworkSwitched " + code);
			Plugin.NetworkStateChanged += (type, code, message, state) => record("NetworkStateChanged " + code + " " + state + " " + message);
			Plugin.SignalStrengthChanged += (type, strength) => record("SignalStrengthChanged " + strength);
			Plugin.ConnectionStateChanged += (type, code, message) => record("ConnectionStateChanged " + code);
			Plugin.TrafficOccurred += (type, sent, received) => record("TrafficOccurred");
			Plugin.SMSArrived += (type, messages) => record("SMSArrived " + String.Join(" ", Array.ConvertAll(messages, sms => sms.PDU)));
			return Plugin.OpenDevice();
		}

		private void record(string text)
		{
			lock(events)
			{
				events.Add(text);
				// Wakes any WaitFor, which checks the whole list again.
				Monitor.PulseAll(events);
			}
		}

		//True when an event starting with text is recorded within the seconds given
		public bool WaitFor(string text, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			lock(events)
			{
				while(!events.Exists(e => e.StartsWith(text)))
				{
					int left = (int) (end - DateTime.Now).TotalMilliseconds;
					// Monitor.Wait gives false on timeout. A wake-up with no match loops again on
					// the time left, and with 0 seconds only events already recorded count.
					if(left <= 0 || !Monitor.Wait(events, left))
						return false;
				}
				return true;
			}
		}

		//The events recorded so far that start with text, in their order
		public string[] Recorded(string text)
		{
			lock(events)
				return events.FindAll(e => e.StartsWith(text)).ToArray();
		}

		public void Clear()
		{
			lock(events)
				events.Clear();
		}

		public void Dispose()
		{
			// Null when a test has closed the device itself.
			if(Plugin != null)
				Plugin.CloseDevice();
			// The modem goes last, so its link lasts until the plug-in has closed the port.
			Modem.Dispose();
		}
	}
}
