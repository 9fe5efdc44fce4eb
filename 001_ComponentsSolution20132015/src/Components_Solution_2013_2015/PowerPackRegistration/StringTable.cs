using System.Collections.Generic;

internal static class StringTable
{
	private static readonly Dictionary<int, string> s_strings = new Dictionary<int, string>
	{
		{ 1854, "SHA-512" },
		{ 1869, "This feature is not registered for this organization." },
		{ 1968, "The license key for this feature has expired." },
		{ 2067, "LicenseKey" },
		{ 2082, "The license status could not be determined." },
		{ 2137, "Registered" },
		{ 2158, "modifiedon" },
		{ 2179, "Invalid license key." },
		{ 2220, "LicenseKeyUpdate" },
		{ 2263, "RequestLicenseKey" },
		{ 2292, "Expected exactly one licence key update record, found " },
		{ 2397, "." },
		{ 2416, "The licence key update record has no value." },
		{ 2531, "The licence key update failed: " },
		{ 2594, "NotRegistered" },
		{ 2621, "Expired" },
		// The modulus of a 1024-bit RSA public key whose private half was thrown away when it was made: no licence key
		// can validate against it, so every licence check refuses.
		{ 2636, "tahYXR3w3PZgP/fMUfqZQggQfKWHzHe06ANWJz8YWlTV+pxBJmyBQkD9e+BvacKxxueFeu/v3VfLnCWTTdUCYO1Ok4VQCo/wFyYr3cBES7Zd0KsT/LylfeA8sggnpAON/GHaYZ3ZtOST5bRkpB1kjj0PJJmBVuTU49Pl57vZkX0=" },
		{ 2982, "AQAB" },
		{ 2991, "|" }
	};

	public static string Get(int id)
	{
		return StringTable.s_strings[id];
	}
}
