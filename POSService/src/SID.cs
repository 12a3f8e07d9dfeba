using System;
using System.Security.Principal;

namespace POSService
{
	/// <summary>
	/// Well-known security identifiers under their local names.
	/// </summary>
	public class SID
	{
		/// <summary>
		/// Local name of the Everyone group (the well-known World SID, S-1-1-0).
		/// </summary>
		public static string getRegionalEveryoneFromSID()
		{
			return new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).ToString();
		}
	}
}
