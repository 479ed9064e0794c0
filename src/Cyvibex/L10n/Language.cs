/*
 * Describes one language: its codes, display names, flag file and which build types may show it.
 */
using System;

namespace Cyvibex.L10n
{
	public class Language
	{
		[Flags]
		public enum Availability
		{
			/// <summary>
			/// These are bit values, so `Total` (3) means both Normal and Dev.
			/// </summary>
			Normal = 1,
			Dev = 2,
			Total = Normal | Dev
		}

		public enum NeedVolunteers
		{
			None,
			Voiceover,
			Translation,
			All
		}

		public NeedVolunteers needVolunteers = NeedVolunteers.None;
		/// <summary>
		/// The constructor sets neither `id` nor `needVolunteers`, so they stay at 0 and `None`
		/// unless assigned later.
		/// </summary>
		public int id;
		public string shortCode;
		public string fullCode;
		public string localizedName;
		public string flagFileName;
		public string fullNameEnglish;
		public Availability Visibility;

		public Language(string fullCode, string shortCode, string localizedName, string flagFileName, string fullNameEnglish, Availability availability = Availability.Normal)
		{
			this.fullCode = fullCode;
			this.localizedName = localizedName;
			this.flagFileName = flagFileName;
			this.shortCode = shortCode;
			this.fullNameEnglish = fullNameEnglish;
			this.Visibility = availability;
		}

		public bool IsAvailableFor(Availability availability)
		{
			// Every requested bit must be present. For example, `Normal` (1) asked for `Total` (3)
			// gives 1, not 3, so false. `Total` asked for `Dev` gives 2, so true.
			return (Visibility & availability) == availability;
		}
	}
}
