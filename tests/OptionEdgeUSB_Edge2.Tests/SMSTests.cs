/*
 * Tests SMS settings, sending, reading and arrival against the simulator's message store.
 */
using System;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class SMSTests
	{
		//SMS-DELIVER "Hello" from +44771234567, and the SMS-SUBMIT of it to that number
		private const string DELIVER = "0791447758100650040B914477214365F700006221015100000005C8329BFD06";
		private const string SUBMIT = "0011000B914477214365F70000AA05C8329BFD06";

		[Fact]
		public void SettingsReadAndWriteTheServiceCentre()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// This is the simulator's default service centre.
				Assert.Equal("+447785016005", rig.Plugin.Settings.ServiceCentreNo);

				SMSSettings settings = new SMSSettings();
				settings.ServiceCentreNo = "+441234567";
				rig.Plugin.Settings = settings;
				Assert.Contains("+CSCA: \"+441234567\"", rig.Modem.Answer("AT+CSCA?"));
			}
		}

		[Fact]
		public void SendSMSReturnsTheMessageReference()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// The simulator numbers references from 1. It accepts the pdu only if +CMGS gave
				// 19: 40 hex digits make 20 octets, less the leading 00 octet.
				Assert.Equal(1, rig.Plugin.SendSMS(SUBMIT));
				Assert.Equal(2, rig.Plugin.SendSMS(SUBMIT));
				// Sent pdus are stored with status 3, which +CMGL=4 still lists.
				Assert.Contains("\r\n" + SUBMIT + "\r\n", rig.Modem.Answer("AT+CMGL=4"));
			}
		}

		[Fact]
		public void SendSMSWithoutServiceCentreLeavesTheModemFree()
		{
			using(Rig rig = new Rig("1234"))
			{
				rig.Open();
				// In state SIM PIN the simulator refuses +CSCA and +CMG commands before +CMGS can
				// make it wait for a pdu, so later commands are still answered as commands.
				Assert.Equal(0, rig.Plugin.SendSMS(SUBMIT));
				Assert.True(rig.Plugin.EnterCredentials("1234", null));
				Assert.True(rig.WaitFor("NetworkStateChanged 10602 STATE_REGISTERED", 30));
			}
		}

		[Fact]
		public void ReadAllSMSReturnsTheReceivedMessagesAndDeletesThem()
		{
			using(Rig rig = new Rig(null, DELIVER))
			{
				rig.Open();
				rig.Plugin.SendSMS(SUBMIT);
				// The sent message is also in the store, yet only the received one is expected;
				// the second call must be empty because reading deletes.
				Assert.Equal(new string[] { DELIVER }, Array.ConvertAll(rig.Plugin.ReadAllSMS(SMSFlag.All), sms => sms.PDU));
				Assert.Empty(rig.Plugin.ReadAllSMS(SMSFlag.All));
			}
		}

		[Fact]
		public void MonitorThreadAnnouncesAnArrivedMessageOnce()
		{
			using(Rig rig = new Rig(null, DELIVER))
			{
				rig.Open();
				// After being announced, the message must be gone from the simulator's store.
				Assert.True(rig.WaitFor("SMSArrived " + DELIVER, 40));
				Assert.DoesNotContain(DELIVER, rig.Modem.Answer("AT+CMGL=4"));
			}
		}
	}
}
