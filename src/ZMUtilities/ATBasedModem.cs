/*
 * Talks to a modem over a serial device opened as a file. A background reader polls the port,
 * appends incoming ASCII to a shared buffer and wakes any waiter. Write clears that buffer, sends
 * one command and waits until the reply ends in a final result code or the SMS "> " prompt, or
 * until time runs out. The helpers ask, query, execute and reply read that text in different ways,
 * and each public member builds one AT command and parses its answer. Open must come before any
 * command, and the lock on this keeps Close and commands from overlapping.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using CyreZo;

namespace ZMUtilities
{
	/// <summary>
	/// A modem driven by AT commands (3GPP TS 27.007 / 27.005) on a serial port.
	/// </summary>
	public class ATBasedModem : IDisposable
	{
		/// <summary>
		/// Milliseconds each command waits for its final result code.
		/// </summary>
		private const int COMMAND_WAIT = 5000;
		/// <summary>
		/// Matches a reply whose last line is exactly OK.
		/// </summary>
		private const string OK = "(^|\n)OK\r\n$";

		/// <summary>
		/// The pollfd array is laid out as a struct pollfd: two ints, the descriptor and the event
		/// masks.
		/// </summary>
		[DllImport("libc")]
		private static extern int poll(int[] fds, int count, int timeout);
		private const int POLLIN = 1;

		private FileStream port;
		private int[] pollfd;
		private Thread thrdReader;
		private StringBuilder received = new StringBuilder();

		#region Port

		/// <summary>
		/// A FileStream buffer size of 1 leaves reads and writes effectively unbuffered, so modem
		/// replies arrive as soon as they are read.
		/// </summary>
		public void Open(string portName)
		{
			Close();
			//Win32 device path \\.\PORT: the part after it is the port's path here
			port = new FileStream(portName.Replace(@"\\.\", ""), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			//struct pollfd: the descriptor, then the events asked for (low half) and those that came
			pollfd = new int[] { (int) port.SafeFileHandle.DangerousGetHandle(), POLLIN };
			thrdReader = new Thread(new ThreadStart(readPort));
			// A background thread does not keep the process alive after Main returns.
			thrdReader.IsBackground = true;
			thrdReader.Start();
		}

		public void Close()
		{
			//After the command under way; the reader waits on the port until it is aborted
			lock(this)
			{
				if(thrdReader != null)
				{
					thrdReader.Abort();
					// Waits for the reader to leave before the port it reads is closed; calling
					// Close with nothing open does nothing.
					thrdReader.Join();
					thrdReader = null;
				}

				if(port != null)
				{
					port.Close();
					port = null;
				}
			}
		}

		public void Dispose()
		{
			Close();
		}

		private void readPort()
		{
			byte[] buffer = new byte[512];
			int count;

			try
			{
				//Waits a while at a time: a thread blocked in a read of a tty can miss the abort of Close
				while(true)
				{
					// Zero (timeout) and negative (error) both just poll again after at most 100
					// ms.
					if(poll(pollfd, 1, 100) <= 0)
						continue;
					lock(port)
						count = port.Read(buffer, 0, buffer.Length);
					// A zero-byte read means the stream ended, which stops the reader.
					if(count <= 0)
						break;

					lock(received)
					{
						received.Append(Encoding.ASCII.GetString(buffer, 0, count));
						// Wakes a Write blocked in Monitor.Wait so it rechecks the buffer for a
						// final line.
						Monitor.PulseAll(received);
					}
				}
			}
			catch(Exception)
			{
				//Port closed
			}
		}

		public string Write(string command, int timeout)
		{
			lock(this)
			{
				if(port == null)
					throw new IOException("Port not open.");

				// Cleared before sending so the buffer holds only this command's answer.
				lock(received)
					received.Length = 0;

				byte[] bytes = Encoding.ASCII.GetBytes(command + "\r");
				//One FileStream, one buffer: its reads and writes take turns
				lock(port)
				{
					port.Write(bytes, 0, bytes.Length);
					port.Flush();
				}

				// On timeout the loop ends and whatever arrived is returned, possibly "", which
				// execute reports as "no answer".
				DateTime end = DateTime.Now.AddMilliseconds(timeout);
				lock(received)
				{
					while(!Regex.IsMatch(received.ToString(), "(^|\n)(OK|ERROR|NO CARRIER|\\+CM[ES] ERROR: [^\r]*)\r\n$|> $"))
					{
						// Recomputed after each wake, e.g. with a 5000 ms timeout and a wake at
						// 1200 ms the next wait is 3800 ms.
						int left = (int) (end - DateTime.Now).TotalMilliseconds;
						if(left <= 0)
							break;
						// Releases the buffer lock while waiting so the reader can append.
						Monitor.Wait(received, left);
					}
					return received.ToString();
				}
			}
		}

		//Sends a command, true when answered OK; value: the text after prefix (the first line for ""), else the reply
		private bool ask(string command, string prefix, out string value)
		{
			string reply = Write(command, COMMAND_WAIT);
			bool ok = Regex.IsMatch(reply, OK);

			// Starts as the whole trimmed reply, so a refused command yields e.g. "ERROR".
			value = reply.Trim();
			if(ok)
			{
				value = "";
				foreach(string line in reply.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
				{
					if(line != "OK" && line.StartsWith(prefix))
					{
						// E.g. reply "+CFUN: 1\r\n\r\nOK\r\n" with prefix "+CFUN" gives "1"; with
						// prefix "" the first non-OK line is taken whole. If no line matches,
						// value stays "".
						value = line.Substring(prefix.Length).TrimStart(':', ' ');
						break;
					}
				}
			}
			return ok;
		}

		private string query(string command, string prefix)
		{
			string value;
			// Ignores success, so a refused query returns the error text, and callers comparing to
			// a value get false.
			ask(command, prefix, out value);
			return value;
		}

		//Sends a command and returns the reply; throws when the modem refuses
		private string execute(string command)
		{
			string reply = Write(command, COMMAND_WAIT);
			if(!Regex.IsMatch(reply, OK))
				throw new IOException(command + ": " + (reply == "" ? "no answer" : reply.Trim()));
			return reply;
		}

		private object reply(string command)
		{
			string value = Write(command, COMMAND_WAIT);
			// null means nothing arrived in time; otherwise the raw reply, errors included, is
			// handed back to the WRITE paths.
			return value == "" ? null : value;
		}

		#endregion

		#region Device

		public bool Power
		{
			get
			{
				// +CFUN: 1 is full functionality; any other answer, errors included, reads as off.
				return query("AT+CFUN?", "+CFUN") == "1";
			}
			set
			{
				execute("AT+CFUN=" + (value ? 1 : 0));
			}
		}

		public bool ExtendedError
		{
			set
			{
				// 1 makes the modem report +CME ERROR codes instead of bare ERROR.
				execute("AT+CMEE=" + (value ? 1 : 0));
			}
		}

		public string IMSI
		{
			get
			{
				return query("AT+CIMI", "");
			}
		}

		public string ManufacturerID
		{
			get
			{
				return query("AT+CGMI", "");
			}
		}

		public string ModelID
		{
			get
			{
				return query("AT+CGMM", "");
			}
		}

		public string RevisionNumber
		{
			get
			{
				return query("AT+CGMR", "");
			}
		}

		public string SerialNumber
		{
			get
			{
				return query("AT+CGSN", "");
			}
		}

		#endregion

		#region SIM

		public object Pin(ATCommandType type, string pin, string newPin)
		{
			if(type == ATCommandType.WRITE)
				return reply("AT+CPIN=\"" + pin + (newPin == null ? "\"" : "\",\"" + newPin + "\""));

			string value;
			if(!ask("AT+CPIN?", "+CPIN", out value))
				return value;

			SIMStateTypes state = new SIMStateTypes();
			// Only READY, SIM PIN and SIM PUK set a flag; any other answer leaves all flags false.
			state.setStatus(SIMStateType.Ready, value == "READY");
			state.setStatus(SIMStateType.PINRequired, value == "SIM PIN");
			state.setStatus(SIMStateType.PUKRequired, value == "SIM PUK");
			return state;
		}

		public void SetSIMLock(string pin, bool enabled)
		{
			// "SC" is the SIM PIN lock facility; mode 1 locks and 0 unlocks.
			execute("AT+CLCK=\"SC\"," + (enabled ? 1 : 0) + ",\"" + pin + "\"");
		}

		public void ChangePIN(string oldPin, string newPin)
		{
			execute("AT+CPWD=\"SC\",\"" + oldPin + "\",\"" + newPin + "\"");
		}

		#endregion

		#region Network

		public object NetworkRegStatus(ATCommandType type, bool enabled)
		{
			return registration("AT+CREG", type, enabled);
		}

		public object GPRSRegStatus(ATCommandType type, bool enabled)
		{
			return registration("AT+CGREG", type, enabled);
		}

		//+CREG: <n>,<stat>: registered on the home network (1) or roaming (5)
		private object registration(string command, ATCommandType type, bool enabled)
		{
			if(type == ATCommandType.WRITE)
				return reply(command + "=" + (enabled ? 1 : 0));

			string value;
			// Substring(2) drops "AT", giving "+CREG" or "+CGREG" as the reply prefix.
			if(!ask(command + "?", command.Substring(2), out value))
				return value;

			string[] fields = value.Split(',');
			Gen3Network network = new Gen3Network();
			// E.g. "0,1" or "0,5" gives STATE_REGISTERED; "0,2" or a reply with one field gives
			// STATE_UNAVAILABLE.
			network.State = fields.Length > 1 && (fields[1] == "1" || fields[1] == "5") ? NetworkStateType.STATE_REGISTERED : NetworkStateType.STATE_UNAVAILABLE;
			return network;
		}

		public object AttachGPRS(ATCommandType type, bool attach)
		{
			return reply("AT+CGATT=" + (attach ? 1 : 0));
		}

		public object NetworkOperator(ATCommandType type, string name)
		{
			if(type == ATCommandType.WRITE)
				return reply("AT+COPS=1,0,\"" + name + "\"");

			//+COPS: <mode>[,<format>,<oper>]
			string value;
			if(!ask("AT+COPS?", "+COPS", out value))
				return value;

			// Limited to three parts, so a comma inside the quoted operator name stays in
			// fields[2].
			string[] fields = value.Split(new char[] {','}, 3);
			Gen3Network network = new Gen3Network();
			network.Name = fields.Length > 2 ? fields[2].Trim('"') : "";
			return network;
		}

		public SignalStrengthType Rssi
		{
			get
			{
				//+CSQ: <rssi>,<ber>: rssi 0-31, 99 unknown
				int rssi = int.Parse(query("AT+CSQ", "+CSQ").Split(',')[0]);
				// E.g. rssi 31 gives (124+15)/31 = 4, HUNDRED; 15 gives 75/31 = 2, FIFTY; 0 and 99
				// give ZERO.
				return (SignalStrengthType) (rssi == 99 ? 0 : (rssi * 4 + 15) / 31);
			}
		}

		public object PDPContext(ATCommandType type, string apn, bool dataCompression, bool headerCompression)
		{
			// Defines context 1 as "IP" with an empty PDP address; the two flags set data and
			// header compression.
			return reply("AT+CGDCONT=1,\"IP\",\"" + apn + "\",\"\"," + (dataCompression ? 1 : 0) + "," + (headerCompression ? 1 : 0));
		}

		#endregion

		#region SMS

		public string ServiceCentreNo
		{
			get
			{
				//+CSCA: "<number>",<type>
				string value;
				if(!ask("AT+CSCA?", "+CSCA", out value))
					return value;
				// E.g. "+100",145 gives +100.
				return value.Split(',')[0].Trim('"');
			}
			set
			{
				execute("AT+CSCA=\"" + value + "\"");
			}
		}

		public bool IsPDU
		{
			set
			{
				// The mapping is inverted because CMGF 0 is PDU mode and 1 is text mode.
				execute("AT+CMGF=" + (value ? 0 : 1));
			}
		}

		public bool SetPreferredStore(string memory)
		{
			string value;
			// Uses the same memory for reading and deleting, writing and sending, and receiving.
			return ask("AT+CPMS=\"" + memory + "\",\"" + memory + "\",\"" + memory + "\"", "", out value);
		}

		public int SendMessage(string pdu)
		{
			//Length of the TPDU: the pdu less the service centre part, whose length is its first octet
			int length = pdu.Length / 2 - 1 - Convert.ToInt32(pdu.Substring(0, 2), 16);
			// The modem must answer with the "> " prompt before the PDU can go; the PDU is then
			// ended with Ctrl-Z (0x1A).
			string prompt = Write("AT+CMGS=" + length, COMMAND_WAIT);
			if(!prompt.EndsWith("> "))
				throw new IOException("AT+CMGS: " + prompt.Trim());

			string value;
			if(!ask(pdu + "\x1A", "+CMGS", out value))
				throw new IOException("AT+CMGS: " + value);
			// The number after +CMGS: is the message reference.
			return int.Parse(value);
		}

		public SMSInfo[] ReadAllSMS(bool unread, bool read, bool delete)
		{
			//+CMGL: <index>,<stat>,[<alpha>],<length> then the pdu; stat 0 received unread, 1 received read
			List<SMSInfo> messages = new List<SMSInfo>();
			// CMGL=4 lists every stored message in PDU mode; entries not matching the pattern are
			// skipped.
			foreach(Match message in Regex.Matches(execute("AT+CMGL=4"), "\\+CMGL: (\\d+),(\\d),[^,\r]*,\\d+\r\n([0-9A-Fa-f]+)"))
			{
				SMSInfo sms = new SMSInfo();
				sms.Index = int.Parse(message.Groups[1].Value);
				sms.Status = int.Parse(message.Groups[2].Value);
				sms.PDU = message.Groups[3].Value;

				// Only received messages (stat 0 or 1) are returned; stored sent or unsent ones
				// never are.
				if((sms.Status == 0 && unread) || (sms.Status == 1 && read))
				{
					messages.Add(sms);
					if(delete)
						execute("AT+CMGD=" + sms.Index);
				}
			}
			return messages.ToArray();
		}

		#endregion

		#region Phonebook

		public bool SetPreferredPhonebook(string memory)
		{
			string value;
			return ask("AT+CPBS=\"" + memory + "\"", "", out value);
		}

		public void GetPreferredPhonebook(string memory, ref int first, ref int last)
		{
			// An empty name keeps the phonebook currently selected.
			if(memory != "")
				execute("AT+CPBS=\"" + memory + "\"");

			//+CPBR: (<first>-<last>),<nlength>,<tlength>
			Match range = Regex.Match(query("AT+CPBR=?", "+CPBR"), "^\\((\\d+)-(\\d+)\\)");
			if(!range.Success)
				throw new IOException("AT+CPBR=?: no index range");
			first = int.Parse(range.Groups[1].Value);
			last = int.Parse(range.Groups[2].Value);
		}

		public PhonebookCollection ReadEntries(int count)
		{
			//+CPBR: <index>,"<number>",<type>,"<name>"
			PhonebookCollection entries = new PhonebookCollection();
			// Reads locations 1 to count; empty locations send no line, and a name or number
			// containing a quote fails the pattern and is skipped.
			foreach(Match line in Regex.Matches(execute("AT+CPBR=1," + count), "\\+CPBR: (\\d+),\"([^\"]*)\",\\d+,\"([^\"]*)\""))
			{
				PhonebookEntry entry = new PhonebookEntry();
				entry.Index = int.Parse(line.Groups[1].Value);
				entry.Number = line.Groups[2].Value;
				entry.Name = line.Groups[3].Value;
				entries.Add(entry);
			}
			return entries;
		}

		public void WriteEntry(PhonebookEntry entry)
		{
			// Type 145 marks an international number starting with "+", 129 any other.
			execute("AT+CPBW=" + entry.Index + ",\"" + entry.Number + "\"," + (entry.Number.StartsWith("+") ? 145 : 129) + ",\"" + entry.Name + "\"");
		}

		#endregion
	}
}
