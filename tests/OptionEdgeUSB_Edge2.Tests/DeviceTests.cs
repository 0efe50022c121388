/*
 * Checks opening, closing and refreshing the device through a Rig, and what the plug-in's monitor
 * thread reports once the simulated modem is registered.
 */
using System;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class DeviceTests
	{
		[Fact]
		public void OpenDeviceConfiguresSearchesAndOpens()
		{
			using(Rig rig = new Rig())
			{
				Assert.True(rig.Open());
				// Exactly these three codes must be recorded, and in this order.
				Assert.Equal(new string[] { "DeviceInitialized 10006", "DeviceInitialized 10007", "DeviceInitialized 10004" }, rig.Recorded("DeviceInitialized"));
				Assert.True(rig.Plugin.SIMStatus.getStatus(SIMStateType.Ready));
			}
		}

		[Fact]
		public void OpenDeviceOnMissingPortFails()
		{
			using(Rig rig = new Rig())
			{
				// No link exists at this path, so opening fails, a second OpenDevice on the same
				// plug-in fails too, and code 10004 is never recorded.
				rig.Device.Port = rig.Device.Port + "-missing";
				Assert.False(rig.Open());
				Assert.False(rig.Plugin.OpenDevice());
				Assert.Empty(rig.Recorded("DeviceInitialized 10004"));
			}
		}

		[Fact]
		public void MonitorThreadReportsHomeNetworkAndSignal()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// The simulator reports +CSQ: 20,99, and 20 seconds leave room for the monitor's
				// polling.
				Assert.True(rig.WaitFor("SignalStrengthChanged SEVENTY_FIVE", 20));
				Assert.True(rig.WaitFor("NetworkSwitched 10803", 1));
				Assert.True(rig.WaitFor("NetworkStateChanged 10602 STATE_REGISTERED", 1));
				// The simulator starts registered on its first operator, "Edge Home".
				Assert.Equal("Edge Home", ((Gen25Network) rig.Plugin.Selected).Name);
			}
		}

		[Fact]
		public void CloseDeviceReportsDeviceRemoved()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.CloseDevice());
				Assert.True(rig.WaitFor("NetworkStateChanged 10603 STATE_UNAVAILABLE Device Removed", 5));
				// Cleared so that Rig.Dispose does not close the device a second time.
				rig.Plugin = null;
			}
		}

		[Fact]
		public void RefreshDeviceDataFillsModelMakerAndFirmware()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				rig.Plugin.RefreshDeviceData();
				// These are the simulator's fixed replies to +CGMM, +CGMI and +CGMR.
				Assert.Equal("EDGE USB Modem", rig.Device.Driver);
				Assert.Equal("Option", rig.Device.Manufacturer);
				Assert.Equal("2.1.0", rig.Device.Firmware);
			}
		}
	}
}
