/*
 * Drives the plug-in's dial-up path against the simulated modem and the RAS stub, which plays the
 * connection on the loopback interface. Each test builds a Rig and opens the device first. Connect
 * must write the APN into the modem's PDP context, report connection events and give an address
 * and traffic. Disconnect must clear the address. Bad profiles must be refused. After a disconnect
 * or a refused connect, a network scan checks that the modem still answers.
 */
using System;
using System.Net;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class ConnectionTests
	{
		/// <summary>
		/// The APN set here is the text the first test looks for in the modem's +CGDCONT? reply;
		/// the number is a parameter so that an empty one can be tried.
		/// </summary>
		private static Gen25NetworkProfile profile(string number)
		{
			Gen25NetworkProfile gprs = new Gen25NetworkProfile();
			gprs.Name = "Test internet";
			gprs.NetworkInformation.APN = "internet.test";
			gprs.DialupInformation.PhoneNumber = number;
			gprs.UserCredentials.UserName = "user";
			gprs.UserCredentials.Password = "secret";
			return gprs;
		}

		[Fact]
		public void ConnectSetsTheContextAndGivesAddressAndTraffic()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.Connect(profile("*99***1#")));
				// The simulator keeps the argument text of AT+CGDCONT= verbatim and echoes it
				// back, so the quoted APN appears only if the plug-in sent it.
				Assert.Contains("\"internet.test\"", rig.Modem.Answer("AT+CGDCONT?"));
				Assert.Equal(new string[] { "ConnectionStateChanged 10207", "ConnectionStateChanged 10202" }, rig.Recorded("Connection"));
				// The RAS stub takes its address from the loopback interface, so any loopback IPv4
				// address passes.
				Assert.True(IPAddress.IsLoopback(IPAddress.Parse(rig.Plugin.ConnectInfo.IPAddress)));
				// The stub's timer first fires after 1000 ms and then every second, well inside
				// the 5 seconds allowed.
				Assert.True(rig.WaitFor("TrafficOccurred", 5));
				// While connected, SendSMS is expected to give 0, although the simulator by itself
				// would accept this pdu and answer with a reference.
				Assert.Equal(0, rig.Plugin.SendSMS("0011000B914477214365F70000AA05C8329BFD06"));
			}
		}

		[Fact]
		public void DisconnectClearsTheAddressAndFreesThePort()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				rig.Plugin.Connect(profile("*99***1#"));
				Assert.True(rig.Plugin.Disconnect());
				// A wait of 0 seconds fails at once unless the event was already recorded by the
				// time Disconnect returned.
				Assert.True(rig.WaitFor("ConnectionStateChanged 10204", 0));
				Assert.Equal("", rig.Plugin.ConnectInfo.IPAddress);
				Assert.Equal(3, rig.Plugin.ScanForNetworks().Length);
			}
		}

		[Fact]
		public void ConnectRefusesAPlainProfileOrAnEmptyNumber()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// Both a base Profile and a Gen25 profile with an empty number must throw
				// ConnectionException with code 10203, not the stub's InvalidOperationException.
				Assert.Equal(10203, Assert.Throws<ConnectionException>(() => rig.Plugin.Connect(new Profile())).Code);
				Assert.Equal(10203, Assert.Throws<ConnectionException>(() => rig.Plugin.Connect(profile(""))).Code);
				Assert.Equal(3, rig.Plugin.ScanForNetworks().Length);
			}
		}
	}
}
