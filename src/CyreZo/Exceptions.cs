/*
 * ZMException carries a numeric Code next to its message. Each subclass only narrows the type and
 * fixes which constructor shape is available. A single catch of ZMException therefore handles all
 * of them.
 */
using System;

namespace CyreZo
{
	public class ZMException : Exception
	{
		public int Code;

		public ZMException(int code, string message) : this(code, message, null)
		{
		}

		public ZMException(int code, string message, Exception inner) : base(message, inner)
		{
			Code = code;
		}
	}

	public class ConnectionException : ZMException
	{
		public ConnectionException(int code, string message, Exception inner) : base(code, message, inner)
		{
		}
	}

	public class NetworkSelectionException : ZMException
	{
		public NetworkSelectionException(int code, string message) : base(code, message)
		{
		}
	}

	public class SMSException : ZMException
	{
		public SMSException(int code, string message) : base(code, message)
		{
		}
	}
}
