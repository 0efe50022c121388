/*
 * Tests PIN entry, PUK recovery, the PIN lock and PIN change against the simulator's SIM, whose
 * PIN defaults to 1234 and whose PUK is 12345678.
 */
using System;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class SIMTests
	{
		[Fact]
		public void LockedSIMAsksForCredentialsAndTakesTheRightPIN()
		{
			// Giving a PIN starts the simulator in state SIM PIN, with the lock on.
			using(Rig rig = new Rig("1234"))
			{
				Assert.True(rig.Open());
				// The wait is 0 seconds, so the event must already have been recorded during Open.
				Assert.True(rig.WaitFor("SIMSecurityEventOccurred 50204", 0));
				Assert.True(rig.Plugin.SIMStatus.getStatus(SIMStateType.PINRequired));

				// The wrong PIN costs one of three tries; the right one then restores all three.
				Assert.False(rig.Plugin.EnterCredentials("0000", null));
				Assert.True(rig.Plugin.EnterCredentials("1234", null));
				Assert.True(rig.WaitFor("NetworkStateChanged 10602 STATE_REGISTERED", 30));
			}
		}

		[Fact]
		public void ThreeWrongPINsBlockTheSIMUntilItsPUK()
		{
			using(Rig rig = new Rig("1234"))
			{
				rig.Open();
				// The third wrong PIN moves the simulator to SIM PUK.
				for(int i = 0; i < 3; i++)
					Assert.False(rig.Plugin.EnterCredentials("0000", null));

				rig.Open();
				Assert.True(rig.Plugin.SIMStatus.getStatus(SIMStateType.PUKRequired));
				// PUK and new PIN set the PIN to 4321 and the state to READY, which the next call
				// proves by switching the lock with 4321.
				Assert.True(rig.Plugin.EnterCredentials("12345678", "4321"));
				Assert.True(rig.Plugin.EnableCredentials(false, "4321"));
			}
		}

		[Fact]
		public void EnableCredentialsTurnsThePINLockOnAndOff()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.EnableCredentials(true, "1234"));
				Assert.Contains("+CLCK: 1", rig.Modem.Answer("AT+CLCK=\"SC\",2"));
				// A wrong PIN is refused and costs a try; the right PIN on the next line restores
				// the count.
				Assert.False(rig.Plugin.EnableCredentials(false, "9999"));
				Assert.True(rig.Plugin.EnableCredentials(false, "1234"));
				Assert.Contains("+CLCK: 0", rig.Modem.Answer("AT+CLCK=\"SC\",2"));
			}
		}

		[Fact]
		public void ChangeCredentialsReplacesThePIN()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.ChangeCredentials("1234", "4321"));
				// After the change, 1234 no longer matches.
				Assert.False(rig.Plugin.ChangeCredentials("1234", "5555"));
				Assert.True(rig.Plugin.EnableCredentials(true, "4321"));
			}
		}
	}
}
