using System;

namespace CyreZo
{
	public class Errors
	{
		public const string AssemblyName = "OptionEdgeUSB_Edge2";
		//Milliseconds to wait for control of the modem
		public const int MONITOR_WAIT = 5000;
	}
}
