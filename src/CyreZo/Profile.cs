/*
 * Connection profile data. Gen25NetworkProfile creates its three parts when constructed, so
 * callers can set nested fields such as APN directly, as the host does.
 */
using System;

namespace CyreZo
{
	public class Profile
	{
		public string Name = "";
	}

	public class NetworkInformation
	{
		public string APN = "";
		public bool DataCompression;
		public bool HeaderCompression;
	}

	public class DialupInformation
	{
		public string PhoneNumber = "";
	}

	public class UserCredentials
	{
		public string UserName = "";
		public string Password = "";
	}

	public class Gen25NetworkProfile : Profile
	{
		public NetworkInformation NetworkInformation = new NetworkInformation();
		public DialupInformation DialupInformation = new DialupInformation();
		public UserCredentials UserCredentials = new UserCredentials();
	}
}
