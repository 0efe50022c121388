/*
 * Tests the SIM phonebook against the simulator, which keeps only the "SM" memory with locations 1
 * to 250.
 */
using System;
using System.Linq;

using CyreZo;
using Xunit;

namespace OptionEdgeUSB_Edge2.Tests
{
	public class PhonebookTests
	{
		[Fact]
		public void SetActiveMemoryTakesSIMMemoryOnly()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.SetActiveMemory("SM"));
				// The simulator answers +CPBS with OK only for "SM".
				Assert.False(rig.Plugin.SetActiveMemory("XX"));
			}
		}

		[Fact]
		public void GetMemorySettingsGivesTheLocations()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				// 250 comes from the range (1-250) in the simulator's +CPBR=? reply.
				Assert.Equal(250, rig.Plugin.GetMemorySettings().TotalLocations);
			}
		}

		[Fact]
		public void SavedEntriesAreReadBack()
		{
			using(Rig rig = new Rig())
			{
				rig.Open();
				Assert.True(rig.Plugin.SaveEntry(entry(7, "+447712345678", "Alice Smith")));
				Assert.True(rig.Plugin.SaveEntry(entry(2, "01234567", "Bob")));
				// 251 is past PHONEBOOK_SIZE, so the simulator answers error 21.
				Assert.False(rig.Plugin.SaveEntry(entry(251, "01234567", "Carol")));
				PhonebookCollection entries = rig.Plugin.GetEntries();
				// The simulator keeps entries sorted by index, so entry 2 comes back before entry
				// 7 although it was saved second.
				Assert.Equal(new string[] { "2 01234567 Bob", "7 +447712345678 Alice Smith" }, entries.Select(e => e.Index + " " + e.Number + " " + e.Name));
				// The simulator stores the +CPBW text after the index, so the plug-in must have
				// written type 145 for a number starting with +.
				Assert.Contains("+CPBR: 7,\"+447712345678\",145,", rig.Modem.Answer("AT+CPBR=7"));
			}
		}

		private static PhonebookEntry entry(int index, string number, string name)
		{
			PhonebookEntry newEntry = new PhonebookEntry();
			newEntry.Index = index;
			newEntry.Number = number;
			newEntry.Name = name;
			return newEntry;
		}
	}
}
