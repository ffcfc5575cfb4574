/*
 * Serializable timesheet entry linked to its WeekTimesheet, holding a description, seven per-day
 * integer values, an approval value and a rate.
 */
using System;
using System.Xml.Serialization;

namespace Mediachase.Ibn.ObjectModel
{
	/// <summary>
	/// Represents a timesheet entry
	/// <seealso cref="TimesheetStatus"/>
	/// </summary>
	[Serializable]
	public class Timesheet : IbnObject
	{
		public string Description;
		public WeekTimesheet WeekTimesheet;
		public int Day1;
		public int Day2;
		public int Day3;
		public int Day4;
		public int Day5;
		public int Day6;
		public int Day7;
		public int Approved;
		public float Rate;

		public Timesheet()
		{
		}
	}
}
