// Stand-in for the Option EDGE USB modem itself, a device this machine lacks. It makes a pseudo-terminal
// whose slave is the modem's serial port, links the path given on its command line to that slave, and
// answers the AT commands that ATBasedModem sends (3GPP TS 27.007 / 27.005) from its own state: power,
// a SIM with PIN and PUK, three operators, signal, GPRS, a message store and an "SM" phonebook.
// Usage: ModemSimulator.exe LINK [--pin PIN] [--sms PDU]...
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ModemSimulator
{
	public class SimulatedModem : IDisposable
	{
		[DllImport("libc")]
		private static extern int grantpt(int fd);
		[DllImport("libc")]
		private static extern int unlockpt(int fd);
		[DllImport("libc")]
		private static extern int ptsname_r(int fd, StringBuilder name, int length);
		[DllImport("libc")]
		private static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")]
		private static extern void cfmakeraw(byte[] termios);
		[DllImport("libc")]
		private static extern int tcsetattr(int fd, int when, byte[] termios);
		[DllImport("libc")]
		private static extern int symlink(string target, string link);
		[DllImport("libc")]
		private static extern int poll(int[] fds, int count, int timeout);
		private const int POLLIN = 1;

		private const int FORBIDDEN = 2;
		private const int PHONEBOOK_SIZE = 250;
		private static readonly string[] names = { "Edge Home", "Edge Roam", "Edge Barred" };
		private static readonly string[] shortNames = { "EHOME", "EROAM", "EBARRED" };
		private static readonly string[] numerics = { "23415", "23410", "23420" };

		private FileStream master, slave;
		private int[] pollfd;
		private string link;
		private Thread thrdAnswer;

		#region State
		private bool power = true;
		private bool extendedErrors = false;
		private bool pinLock = false;
		private bool attached = true;
		private bool manual = false;
		private string simState = "READY";
		private string pin = "1234";
		private string puk = "12345678";
		private int pinTries = 3;
		private int network = 0;
		private int rssi = 20;
		private int cregMode = 0, cgregMode = 0;
		private string pdpContext = "";
		private string serviceCentre = "+447785016005";
		private int nextReference = 1;
		private int pduLength = -1;
		//index: status (0 received unread, 1 received read, 3 stored sent) and pdu
		private SortedDictionary<int, string[]> messages = new SortedDictionary<int, string[]>();
		//index: "number",type,"name"
		private SortedDictionary<int, string> phonebook = new SortedDictionary<int, string>();
		#endregion

		public SimulatedModem(string link, string pin, params string[] incoming)
		{
			if(pin != null)
			{
				this.pin = pin;
				pinLock = true;
				simState = "SIM PIN";
			}
			foreach(string pdu in incoming)
				store(0, pdu);

			master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			int fd = (int) master.SafeFileHandle.DangerousGetHandle();
			StringBuilder port = new StringBuilder(256);
			if(grantpt(fd) != 0 || unlockpt(fd) != 0 || ptsname_r(fd, port, port.Capacity) != 0)
				throw new IOException("No pseudo-terminal.");
			//struct pollfd: the descriptor, then the events asked for (low half) and those that came
			pollfd = new int[] { fd, POLLIN };

			//Own handle on the port, kept raw (no echo, no line editing) while the plug-in closes and reopens it
			slave = new FileStream(port.ToString(), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			int slaveFd = (int) slave.SafeFileHandle.DangerousGetHandle();
			byte[] termios = new byte[256];
			tcgetattr(slaveFd, termios);
			cfmakeraw(termios);
			tcsetattr(slaveFd, 0, termios);

			this.link = link;
			File.Delete(link);
			if(symlink(port.ToString(), link) != 0)
				throw new IOException("Cannot link " + link + " to " + port);

			thrdAnswer = new Thread(new ThreadStart(run));
			thrdAnswer.IsBackground = true;
			thrdAnswer.Start();
		}

		public void Dispose()
		{
			thrdAnswer.Abort();
			thrdAnswer.Join();
			master.Close();
			slave.Close();
			File.Delete(link);
		}

		private void run()
		{
			StringBuilder line = new StringBuilder();
			byte[] buffer = new byte[512];
			int count;

			try
			{
				while(true)
				{
					//Waits a while at a time, so that the abort of Dispose never finds the thread in a read
					if(poll(pollfd, 1, 100) <= 0)
						continue;
					if((count = master.Read(buffer, 0, buffer.Length)) <= 0)
						break;

					for(int i = 0; i < count; i++)
					{
						//A command line ends with CR, a pdu after +CMGS with Ctrl-Z
						if(buffer[i] != (pduLength >= 0 ? 0x1A : '\r'))
							line.Append((char) buffer[i]);
						else if(line.ToString().Trim().Length > 0)
						{
							byte[] answer = Encoding.ASCII.GetBytes(Answer(line.ToString().Trim()));
							line.Length = 0;
							master.Write(answer, 0, answer.Length);
							master.Flush();
						}
					}
				}
			}
			catch(Exception)
			{
				//Simulator disposed
			}
		}

		#region Answers

		private string ok(string info)
		{
			return (String.IsNullOrEmpty(info) ? "" : "\r\n" + info + "\r\n") + "\r\nOK\r\n";
		}

		private string error(int code)
		{
			if(!extendedErrors)
				return "\r\nERROR\r\n";
			return "\r\n" + (code >= 300 ? "+CMS" : "+CME") + " ERROR: " + code + "\r\n";
		}

		private bool registered
		{
			get
			{
				return power && simState == "READY";
			}
		}

		//A wrong PIN costs one of three tries; the third blocks the SIM until its PUK
		private bool verify(string given)
		{
			if(given == pin)
				pinTries = 3;
			else if(--pinTries == 0)
				simState = "SIM PUK";
			return given == pin;
		}

		private void store(int status, string pdu)
		{
			int index = 1;
			while(messages.ContainsKey(index))
				index++;
			messages[index] = new string[] { status.ToString(), pdu };
		}

		//Octets of the TPDU: the pdu less the service centre part, whose length is its first octet
		private static int tpduLength(string pdu)
		{
			return pdu.Length / 2 - 1 - Convert.ToInt32(pdu.Substring(0, 2), 16);
		}

		/// <summary>
		/// The modem's reply to one command line (or to the pdu that +CMGS waits for).
		/// </summary>
		public string Answer(string line)
		{
			lock(this)
			{
				try
				{
					if(pduLength >= 0)
						return sendMessage(line);

					Match at = Regex.Match(line, "^AT(\\+[A-Z]+)?(\\?|=\\?|=(.*))?$", RegexOptions.IgnoreCase);
					if(!at.Success)
						return error(4);

					string command = at.Groups[1].Value.ToUpper() + (at.Groups[3].Success ? "=" : at.Groups[2].Value);
					string[] a = Regex.Split(at.Groups[3].Value, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
					for(int i = 0; i < a.Length; i++)
						a[i] = a[i].Trim('"');

					if(simState != "READY" && Regex.IsMatch(command, "^\\+(CIMI|CLCK|CPWD|CPB|CSCA|CPMS|CMG)"))
						return error(simState == "SIM PIN" ? 11 : 12);

					return respond(command, a, at.Groups[3].Value);
				}
				catch(Exception)
				{
					return error(4);
				}
			}
		}

		private string respond(string command, string[] a, string args)
		{
			switch(command)
			{
				case "":
					return ok(null);
				case "+CFUN?":
					return ok("+CFUN: " + (power ? 1 : 0));
				case "+CFUN=":
					power = a[0] == "1";
					return ok(null);
				case "+CMEE=":
					// Only 1 turns numbered errors on. A real modem takes 2 as errors given as
					// text, but here 2 turns them off like 0.
					extendedErrors = a[0] == "1";
					return ok(null);
				case "+CGMI":
					return ok("Option");
				case "+CGMM":
					return ok("EDGE USB Modem");
				case "+CGMR":
					return ok("2.1.0");
				case "+CGSN":
					return ok("351234567890128");
				case "+CIMI":
					return ok("234150123456789");

				case "+CPIN?":
					return ok("+CPIN: " + simState);
				case "+CPIN=":
					if(simState == "SIM PUK" && a.Length == 2 && a[0] == puk)
						pin = a[1];
					else if(simState != "SIM PIN" || !verify(a[0]))
						return error(simState == "READY" ? 3 : 16);
					simState = "READY";
					pinTries = 3;
					return ok(null);
				case "+CLCK=":
					//2: the lock's state; 0 or 1 with the PIN: off or on
					if(a[1] == "2")
						return ok("+CLCK: " + (pinLock ? 1 : 0));
					if(!verify(a[2]))
						return error(16);
					pinLock = a[1] == "1";
					return ok(null);
				case "+CPWD=":
					if(!verify(a[1]))
						return error(16);
					pin = a[2];
					return ok(null);

				case "+CREG=":
					// The mode is only echoed back in +CREG?. Unlike a real modem, no unsolicited
					// +CREG or +CGREG line is ever sent, so registration is seen only by asking.
					cregMode = int.Parse(a[0]);
					return ok(null);
				case "+CREG?":
					return ok("+CREG: " + cregMode + "," + (registered ? 1 : 0));
				case "+CGREG=":
					cgregMode = int.Parse(a[0]);
					return ok(null);
				case "+CGREG?":
					return ok("+CGREG: " + cgregMode + "," + (registered && attached ? 1 : 0));
				case "+CGATT=":
					attached = a[0] == "1";
					return ok(null);
				case "+CGDCONT=":
					pdpContext = args;
					return ok(null);
				case "+CGDCONT?":
					return ok("+CGDCONT: " + pdpContext);
				case "+CSQ":
					// The signal never varies as a real one does: rssi stays at 20 while
					// registered and is 99 otherwise.
					return ok("+CSQ: " + (registered ? rssi : 99) + ",99");
				case "+COPS?":
					return ok("+COPS: " + (manual ? 1 : 0) + (registered ? ",0,\"" + names[network] + "\"" : ""));
				case "+COPS=?":
					string[] found = new string[names.Length];
					for(int i = 0; i < names.Length; i++)
						found[i] = "(" + (i == FORBIDDEN ? 3 : registered && i == network ? 2 : 1) + ",\"" + names[i] + "\",\"" + shortNames[i] + "\",\"" + numerics[i] + "\")";
					return ok("+COPS: " + String.Join(",", found) + ",,(0,1,3,4),(0,1,2)");
				case "+COPS=":
					//0: automatic, back to the home network; 1,0,"long name": that one
					int chosen = a[0] == "0" ? 0 : Array.IndexOf(names, a[a.Length - 1]);
					if(!registered || chosen < 0 || chosen == FORBIDDEN)
						return error(chosen == FORBIDDEN ? 32 : 30);
					network = chosen;
					manual = a[0] == "1";
					return ok(null);

				case "+CSCA?":
					return ok("+CSCA: \"" + serviceCentre + "\"," + (serviceCentre.StartsWith("+") ? 145 : 129));
				case "+CSCA=":
					serviceCentre = a[0];
					return ok(null);
				case "+CMGF=":
					//PDU mode only
					return a[0] == "0" ? ok(null) : error(303);
				case "+CPMS=":
					if(Array.Exists(a, delegate(string memory) { return memory != "SM"; }))
						return error(302);
					return ok("+CPMS: " + messages.Count + ",30," + messages.Count + ",30," + messages.Count + ",30");
				case "+CMGS=":
					pduLength = int.Parse(a[0]);
					return "\r\n> ";
				case "+CMGL=":
					List<string> list = new List<string>();
					foreach(KeyValuePair<int, string[]> message in messages)
					{
						if(a[0] == "4" || a[0] == message.Value[0])
						{
							list.Add("+CMGL: " + message.Key + "," + message.Value[0] + ",," + tpduLength(message.Value[1]) + "\r\n" + message.Value[1]);
							if(message.Value[0] == "0")
								message.Value[0] = "1";
						}
					}
					return ok(String.Join("\r\n", list));
				case "+CMGD=":
					return messages.Remove(int.Parse(a[0])) ? ok(null) : error(321);

				case "+CPBS=":
					return a[0] == "SM" ? ok(null) : error(4);
				case "+CPBR=?":
					return ok("+CPBR: (1-" + PHONEBOOK_SIZE + "),40,18");
				case "+CPBR=":
					List<string> entries = new List<string>();
					foreach(KeyValuePair<int, string> entry in phonebook)
					{
						if(entry.Key >= int.Parse(a[0]) && entry.Key <= int.Parse(a[a.Length - 1]))
							entries.Add("+CPBR: " + entry.Key + "," + entry.Value);
					}
					return ok(String.Join("\r\n", entries));
				case "+CPBW=":
					int index = int.Parse(a[0]);
					if(index < 1 || index > PHONEBOOK_SIZE || a.Length != 4)
						return error(21);
					phonebook[index] = args.Substring(args.IndexOf(',') + 1);
					return ok(null);
			}
			return error(4);
		}

		private string sendMessage(string pdu)
		{
			int length = pduLength;
			pduLength = -1;
			if(!Regex.IsMatch(pdu, "^([0-9A-Fa-f]{2})+$") || tpduLength(pdu) != length)
				return error(304);
			store(3, pdu);
			return ok("+CMGS: " + nextReference++);
		}

		#endregion

		public static void Main(string[] args)
		{
			string pin = null;
			List<string> incoming = new List<string>();
			for(int i = 1; i + 1 < args.Length; i += 2)
			{
				if(args[i] == "--pin")
					pin = args[i + 1];
				else if(args[i] == "--sms")
					incoming.Add(args[i + 1]);
			}

			if(args.Length == 0)
			{
				Console.Error.WriteLine("Usage: ModemSimulator.exe LINK [--pin PIN] [--sms PDU]...");
				return;
			}

			new SimulatedModem(args[0], pin, incoming.ToArray());
			Console.WriteLine("Modem simulator answering on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
