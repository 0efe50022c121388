/*
 * Phonebook data: a memory's location count, one stored entry, and the collection type that
 * phonebook reads return.
 */
using System;
using System.Collections.ObjectModel;

namespace CyreZo
{
	public class PhonebookMemory
	{
		public int TotalLocations;

		public PhonebookMemory(string memory, int first, int last)
		{
			// Counts both ends of the range inclusively, e.g. first 1 and last 250 give 250
			// locations.
			TotalLocations = last - first + 1;
		}
	}

	public class PhonebookEntry
	{
		public int Index;
		public string Number = "";
		public string Name = "";
	}

	public class PhonebookCollection : Collection<PhonebookEntry>
	{
	}
}
