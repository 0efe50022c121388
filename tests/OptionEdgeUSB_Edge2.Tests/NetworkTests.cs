/*
 * Tests operator scanning, manual selection and radio power against the simulator's three fixed
 * operators.
 */
using System;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class NetworkTests
	{
		[Fact]
		public void ScanForNetworksListsTheThreeOperators()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Network[] networks = rig.Plugin.ScanForNetworks();
				// The simulator lists the numerics 23415, 23410 and 23420 in this order and marks
				// only the third forbidden (stat 3). The test expects the first three digits as
				// MCC and the rest as MNC.
				Assert.Equal(new string[] { "Edge Home 234 15 STATE_REGISTERED", "Edge Roam 234 10 STATE_REGISTERED", "Edge Barred 234 20 STATE_FORBIDDEN" },
					Array.ConvertAll(networks, n => ((Gen25Network) n).Name + " " + ((Gen25Network) n).MCC + " " + ((Gen25Network) n).MNC + " " + n.State));
			}
		}

		[Fact]
		public void SelectNetworkChoosesAnAvailableOperatorAndRefusesAForbiddenOne()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Network[] networks = rig.Plugin.ScanForNetworks();

				// The simulator sets manual mode only when +COPS= starts with 1, so it must then
				// answer +COPS: 1,0,"Edge Roam".
				Assert.True(rig.Plugin.SelectNetwork(networks[1]));
				Assert.Equal(NetworkSelectionMode.Manual, rig.Plugin.ModeOfSelection);
				Assert.Equal("Edge Roam", ((Gen25Network) rig.Plugin.Selected).Name);
				Assert.True(rig.WaitFor("NetworkStateChanged 10602", 5));
				Assert.Contains("+COPS: 1,0,\"Edge Roam\"", rig.Modem.Answer("AT+COPS?"));

				// The simulator refuses the forbidden operator with error 32 and keeps its current
				// network, which the next assertion checks.
				Assert.False(rig.Plugin.SelectNetwork(networks[2]));
				Assert.Contains("\"Edge Roam\"", rig.Modem.Answer("AT+COPS?"));
			}
		}

		[Fact]
		public void RadioOffPowersDownAndRadioOnBringsTheNetworkBack()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// With +CFUN: 0 the simulator is unregistered, so it answers +CSQ with 99 and
				// +CREG with stat 0.
				rig.Plugin.Enabled = false;
				Assert.Contains("+CFUN: 0", rig.Modem.Answer("AT+CFUN?"));
				Assert.True(rig.WaitFor("SignalStrengthChanged ZERO", 5));
				Assert.True(rig.WaitFor("NetworkStateChanged 10603 STATE_UNAVAILABLE", 5));

				// Clearing drops the registration recorded before the radio went off, so the next
				// wait can only match a new one.
				rig.Clear();
				rig.Plugin.Enabled = true;
				Assert.Contains("+CFUN: 1", rig.Modem.Answer("AT+CFUN?"));
				Assert.True(rig.WaitFor("NetworkStateChanged 10602 STATE_REGISTERED", 40));
			}
		}
	}
}
