/*
 * Looks up telephone dialling data by number prefix in a fixed static table of records, each
 * holding a numeric calling code, the prefix string it is matched on, a name and three dialling
 * rule strings. GetCountryDialRules does an exact match of one prefix against the table and
 * returns an empty zero-code record on a miss, and the two number-based lookups cut prefixes from
 * the leading digits and call it repeatedly. GetCountryCodeFromNumber tries the longest prefix
 * first and returns only the calling code as text. GetCountryDialRulesFromDestinationNumber
 * settles numbers starting with 1 or 7 at once, then tries two and three digits and returns the
 * whole record. Both fall back to DefaultCountryCode when nothing matches, and the same constant
 * gates IsNationalServiceNumber; all methods are static and only read the table.
 */
using System;
using System.Linq;

namespace BravaLor.GeneralLib
{
	/// <summary>
	/// Holds no instance state: every member is static or constant, so callers use it through the
	/// class name and calls can come in any order.
	/// </summary>
	public class CountryCodeDialRules
	{
		/// <summary>
		/// Maps an E.164 number to its calling code as a string, such as "+31201234567" giving
		/// "31", by trying table prefixes of four, three, two and one digits.
		/// </summary>
		public static string GetCountryCodeFromNumber(string number)
		{
			// Besides the plus, the number must have at least four characters after it, because
			// the first pass takes a four-character substring; "+44" throws
			// ArgumentOutOfRangeException there, and a null number throws before this check.
			if (!number.StartsWith("+"))
				throw new ArgumentException(
					"Error reformatting number to national format: e.164 format is mandatory. Number=" + number);

			// remove plus
			number = number.Remove(0, 1);
			
			// try the longest prefix first, because longer list entries share
			// their prefix with shorter ones
		
			for (int i = 4; i != 0; i--)
			{
				// The prefix is tried from four digits down to one, so a more specific entry wins
				// over the shared code. For example, "+4412345" tries "4412" (no entry), then
				// "441" (Channel Islands), whose calling code 44 is returned.
				string CountryCode = number.Substring(0, i);
				// A miss comes back as a record with CountryCode 0 and an empty ListEntry, which
				// is what the next test relies on to keep the loop going.
				var record = GetCountryDialRules(CountryCode);
				// Every table entry has a non-empty ListEntry, so an empty one here can only mean
				// the not-found record.
				string foundCountryCode = record.ListEntry;
				// The value returned is the matched record's numeric calling code, so a
				// sub-region such as "6101" gives "61".
				if (!string.IsNullOrEmpty(foundCountryCode)) return record.CountryCode.ToString();
			}
			// Reached when no one-to-four digit prefix is in the table, for example "+0123" trying
			// "0123", "012", "01" and "0"; the caller then gets "31" and can't tell it from a real
			// Netherlands match.
			return DefaultCountryCode;
		}

		/// <summary>
		/// Returns the full table record for a number given with or without a leading plus,
		/// choosing a fixed order of prefix lengths rather than the longest match.
		/// </summary>
		public static CountryDialRulesRecord GetCountryDialRulesFromDestinationNumber(string phoneNumber)
		{
			//
			// Remove the + from the international prefix if there is one
			//
			if (phoneNumber.StartsWith("+"))
			{
				// The plus is optional here, unlike GetCountryCodeFromNumber, so "+31..." and
				// "31..." give the same record.
				phoneNumber = phoneNumber.Remove(0, 1);
			}
			
			// Starts as the same empty zero-code record that GetCountryDialRules returns on a
			// miss.
			CountryDialRulesRecord record = new CountryDialRulesRecord(0, "", "", "", "", "");
			// start with the 1 extensions (USA)
			if (phoneNumber.StartsWith("1"))
			{
				// Every number starting with 1 gets the "1" North America record, so the longer
				// 1xx entries such as "107" or "124" are never returned by this method.
				record = GetCountryDialRules("1");
				return (record);
			}
			// then the 7 extensions (Russia)
			if (phoneNumber.StartsWith("7"))
			{
				// Likewise, every number starting with 7 gets the Russia record, and the "705"
				// Kazakhstan entry is not reached here.
				record = GetCountryDialRules("7");
				return (record);
			}
			// then the 2 and 3 digit extensions
			for (int i = 2; i <= 3; i++)
			{
				// Two digits are tried before three, so "441234..." stops at "44" United Kingdom
				// rather than "441"; the number needs at least two characters, and three when the
				// two-digit prefix misses, or Substring throws.
				string CountryCode = phoneNumber.Substring(0, i);
			
				{
					// Example: "35312345" tries "35", which is not in the table, and then "353",
					// which returns Ireland.
					record = GetCountryDialRules(CountryCode);
					// CountryCode 0 marks the not-found record, because no table entry uses 0.
					if (record.CountryCode != 0)
					{
						return (record);
					}
				}
			}
			
			// Getting here means neither the two- nor the three-digit prefix matched, so record is
			// still the zero-code miss.
			if (record.CountryCode == 0)
			{
				// Falls back to the Netherlands record, so for example "0123" returns Netherlands
				// instead of an empty record.
				record = GetCountryDialRules(DefaultCountryCode);
			}
			// fall through, not found
			return record;
		}

		/// <summary>
		/// Scans the table in order for an entry whose ListEntry equals the given prefix exactly
		/// and returns a copy of that record, or an all-empty record with CountryCode 0 when there
		/// is none.
		/// </summary>
		public static CountryDialRulesRecord GetCountryDialRules(string CountryCode)
		{
			// Cost grows with the table size, since each call walks the array from the start until
			// it finds a match.
			foreach (CountryDialRulesRecord record in countryDialRuleArray)
			{
				// The comparison is ordinal string equality, so "44" matches only United Kingdom
				// and never "441"; a null argument matches no entry, because every ListEntry is a
				// literal.
				if (CountryCode == record.ListEntry)
				{
					// The first match in array order wins; callers get the record by value, so
					// changing it leaves the table unchanged.
					return (record);
				}
			}
			
			// fall throught, not found
			return new CountryDialRulesRecord(0, "", "", "", "", "");
		}
		
		/// <summary>
		/// Returns a minimum subscriber length for a calling code.
		/// </summary>
		public static int GetCountryMinimalSubscriberLength(string CountryCode)
		{
			// The result is 5 for any code passed in, including unknown or null ones.
			return (5);
		}


		/// <summary>
		/// Extracts the digit characters of a dial rule string in their original order, dropping
		/// letters, commas and any other symbols.
		/// </summary>
		public static string GetRuleDigits(string DialRule)
		{
			// An empty or digit-free rule therefore yields an empty string, while a null rule
			// throws when the loop starts.
			string digits = "";
			
			foreach (char c in DialRule)
			{
				// char.IsDigit also accepts non-ASCII Unicode decimal digits, so those would be
				// copied through as well.
				if (char.IsDigit(c))
				{
					// Builds the result by repeated string concatenation, which is fine for rule
					// strings only a few characters long.
					digits += Convert.ToString(c);
				}
			}
			
			// Example: "8W10EFG" gives "810", "S011EFG" gives "011" and "00,EFG" gives "00".
			return digits;
		}

		
		/// <summary>
		/// Tests whether a number in national form starts with one of a few fixed service prefixes,
		/// and only when the given code is DefaultCountryCode.
		/// </summary>
		public static bool IsNationalServiceNumber(string CountryCode, string PhoneNumber)
		{
			// implementation for NL only
			if (CountryCode == DefaultCountryCode)
			{
				// 4 digit numbers
				if (PhoneNumber.StartsWith("0800") || 
					PhoneNumber.StartsWith("0909") || 
					PhoneNumber.StartsWith("0900") ||
					PhoneNumber.StartsWith("0906"))
				{
					// The prefixes are compared with the number exactly as passed, so a number
					// given as "+31800..." or "31800..." does not match these leading-zero forms.
					return true;
				}
				// Unlike the four prefixes above, this one is three digits with no leading zero,
				// so "116123" returns true.
				if (PhoneNumber.StartsWith("116"))
				{
					// StartsWith also matches longer numbers, so any number beginning with 116
					// counts, whatever follows.
					return true;
				}
			}
			// Every other calling code gives false, as does any number under code 31 without one
			// of the listed prefixes.
			return false;
		}

		private const int CountryCodeMaxSampleSize = 3;

		/// <summary>
		/// Used as the fallback calling code in both number lookups and as the only code
		/// IsNationalServiceNumber handles; it matches the "31" Netherlands entry in the table.
		/// </summary>
		public const string DefaultCountryCode = "31";

		// accessing array built from dial rules
		private static readonly CountryDialRulesRecord[] countryDialRuleArray =
			{
			// international exceptions
			new CountryDialRulesRecord(998, "998", "Uzbekistan", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(996, "996", "Kyrgyzstan", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(995, "995", "Georgia", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(994, "994", "Azerbaijan", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(993, "993", "Turkmenistan", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(992, "992", "Tajikistan", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(977, "977", "Nepal", "G", "", "00EFG"),
			new CountryDialRulesRecord(976, "976", "Mongolia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(975, "975", "Bhutan", "G", "", "00EFG"),
			new CountryDialRulesRecord(974, "974", "Qatar", "G", "", "0EFG"),
			new CountryDialRulesRecord(973, "973", "Bahrain", "G", "", "0EFG"),
			new CountryDialRulesRecord(972, "972", "Israel", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(971, "971", "United Arab Emirates", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(970, "970", "Palestinian Authority", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(968, "968", "Oman", "G", "", "00EFG"),
			new CountryDialRulesRecord(967, "967", "Yemen", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(966, "966", "Saudi Arabia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(965, "965", "Kuwait", "G", "", "00EFG"),
			new CountryDialRulesRecord(964, "964", "Iraq", "G", "FG", "00EFG"),
			new CountryDialRulesRecord(963, "963", "Syria", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(962, "962", "Jordan", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(961, "961", "Lebanon", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(960, "960", "Maldives", "G", "", "00EFG"),
			new CountryDialRulesRecord(886, "886", "Taiwan", "G", "N0FG", "SEFG"),
			new CountryDialRulesRecord(880, "880", "Bangladesh", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(874, "874", "INMARSAT (Atlantic-West)", "00EFG#", "00EFG#", "00EFG#"),
			new CountryDialRulesRecord(873, "873", "INMARSAT (Indian)", "00EFG#", "00EFG#", "00EFG#"),
			new CountryDialRulesRecord(872, "872", "INMARSAT (Pacific)", "00EFG#", "00EFG#", "00EFG#"),
			new CountryDialRulesRecord(871, "871", "INMARSAT (Atlantic-East)", "00EFG#", "00EFG#", "00EFG#"),
			new CountryDialRulesRecord(870, "870", "INMARSAT", "00EFG#", "00EFG#", "00EFG#"),
			new CountryDialRulesRecord(856, "856", "Laos", "G", "", "14EFG"),
			new CountryDialRulesRecord(855, "855", "Cambodia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(853, "853", "Macao S.A.R.", "G", "", "00EFG"),
			new CountryDialRulesRecord(852, "852", "Hong Kong SAR", "G", "", "001EFG"),
			new CountryDialRulesRecord(850, "850", "North Korea", "G", "", "00EFG"),
			new CountryDialRulesRecord(800, "800", "International Freephone Service", "", "", ""),
			new CountryDialRulesRecord(692, "692", "Marshall Islands", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(691, "691", "Micronesia", "G", "", "011EFG"),
			new CountryDialRulesRecord(690, "690", "Tokelau", "G", "", "00EFG"),
			new CountryDialRulesRecord(689, "689", "French Polynesia", "G", "", "00EFG"),
			new CountryDialRulesRecord(688, "688", "Tuvalu", "G", "", "00EFG"),
			new CountryDialRulesRecord(687, "687", "New Caledonia", "G", "", "00EFG"),
			new CountryDialRulesRecord(686, "686", "Kiribati", "G", "", "00EFG"),
			new CountryDialRulesRecord(685, "685", "Samoa", "G", "", "0EFG"),
			new CountryDialRulesRecord(684, "684", "American Samoa", "G", "", "1EFG"),
			new CountryDialRulesRecord(683, "683", "Niue", "G", "", "00EFG"),
			new CountryDialRulesRecord(682, "682", "Cook Islands", "G", "", "00EFG"),
			new CountryDialRulesRecord(681, "681", "Wallis and Futuna", "G", "", "00,EFG"),
			new CountryDialRulesRecord(680, "680", "Palau", "G", "", "00EFG"),
			new CountryDialRulesRecord(679, "679", "Fiji Islands", "G", "", "05EFG"),
			new CountryDialRulesRecord(678, "678", "Vanuatu", "G", "", "00EFG"),
			new CountryDialRulesRecord(677, "677", "Solomon Islands", "G", "", "00EFG"),
			new CountryDialRulesRecord(676, "676", "Tonga", "G", "", "00EFG"),
			new CountryDialRulesRecord(675, "675", "Papua New Guinea", "G", "", "05EFG"),
			new CountryDialRulesRecord(674, "674", "Nauru", "G", "", "00EFG"),
			new CountryDialRulesRecord(673, "673", "Brunei", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(672, "6721", "Antarctica", "G", "", "00EFG"),
			new CountryDialRulesRecord(672, "672", "Norfolk Island", "G", "", "0101EFG"),
			new CountryDialRulesRecord(670, "6704", "Tinian Island", "G", "N1FG", "011EFG"),
			new CountryDialRulesRecord(670, "6703", "Saipan", "G", "N1FG", "011EFG"),
			new CountryDialRulesRecord(670, "6702", "Rota Island", "G", "N1FG", "011EFG"),
			new CountryDialRulesRecord(670, "6701", "Northern Mariana Islands", "G", "N1FG", "011EFG"),
			new CountryDialRulesRecord(670, "670", "Timor-Leste", "G", "G", "00EFG"),
			new CountryDialRulesRecord(599, "599", "Netherlands Antilles", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(598, "598", "Uruguay", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(597, "597", "Suriname", "G", "", "00EFG"),
			new CountryDialRulesRecord(596, "596", "Martinique", "0IG", "0IG", "00,EFG"),
			new CountryDialRulesRecord(595, "595", "Paraguay", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(594, "594", "French Guiana", "0IG", "0IG", "00,EFG"),
			new CountryDialRulesRecord(593, "593", "Ecuador", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(592, "592", "Guyana", "G", "0FG", "001EFG"),
			new CountryDialRulesRecord(591, "591", "Bolivia", "G", "0NFG", "00SEFG"),
			new CountryDialRulesRecord(590, "590", "Guadeloupe", "0IG", "0IG", "00,EFG"),
			new CountryDialRulesRecord(509, "509", "Haiti", "G", "", "00EFG"),
			new CountryDialRulesRecord(508, "508", "Saint Pierre and Miquelon", "G", "", "00,EFG"),
			new CountryDialRulesRecord(507, "507", "Panama", "G", "", "00EFG"),
			new CountryDialRulesRecord(506, "506", "Costa Rica", "G", "", "00EFG"),
			new CountryDialRulesRecord(505, "505", "Nicaragua", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(504, "504", "Honduras", "G", "", "00EFG"),
			new CountryDialRulesRecord(503, "503", "El Salvador", "G", "", "0EFG"),
			new CountryDialRulesRecord(502, "502", "Guatemala", "G", "G", "00EFG"),
			new CountryDialRulesRecord(501, "501", "Belize", "G", "G", "00EFG"),
			new CountryDialRulesRecord(500, "500", "Falkland Islands (Islas Malvinas)", "G", "", "0EFG"),
			new CountryDialRulesRecord(423, "423", "Liechtenstein", "G", "G", "00EFG"),
			new CountryDialRulesRecord(421, "421", "Slovakia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(420, "420", "Czech Republic", "G", "G", "00EFG"),
			new CountryDialRulesRecord(389, "389", "Macedonia, Former Yugoslav Republic of", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(387, "387", "Bosnia and Herzegovina", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(386, "386", "Slovenia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(385, "385", "Croatia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(382, "382", "Montenegro", "G", "0FG", "99EFG"),
			new CountryDialRulesRecord(381, "381", "Serbia", "G", "0FG", "99EFG"),
			new CountryDialRulesRecord(380, "380", "Ukraine", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(378, "378", "San Marino", "IG", "IG", "00EFG"),
			new CountryDialRulesRecord(377, "377", "Monaco", "G", "", "00EFG"),
			new CountryDialRulesRecord(376, "376", "Andorra", "G", "", "00EFG"),
			new CountryDialRulesRecord(375, "375", "Belarus", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(374, "374", "Armenia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(373, "373", "Moldova", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(372, "372", "Estonia", "G", "0IG", "00EFG"),
			new CountryDialRulesRecord(371, "371", "Latvia", "G", "8,FG", "00EFG"),
			new CountryDialRulesRecord(370, "370", "Lithuania", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(359, "359", "Bulgaria", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(358, "358", "Finland", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(357, "357", "Cyprus", "G", "G", "00EFG"),
			new CountryDialRulesRecord(356, "356", "Malta", "G", "", "00EFG"),
			new CountryDialRulesRecord(355, "355", "Albania", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(354, "354", "Iceland", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(353, "353", "Ireland", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(352, "352", "Luxembourg", "G", "", "00EFG"),
			new CountryDialRulesRecord(351, "351", "Portugal", "IG", "IG", "00EFG"),
			new CountryDialRulesRecord(350, "350", "Gibraltar", "G", "", "00EFG"),
			new CountryDialRulesRecord(299, "299", "Greenland", "G", "", "009EFG"),
			new CountryDialRulesRecord(298, "298", "Faroe Islands", "G", "", "00EFG"),
			new CountryDialRulesRecord(297, "297", "Aruba", "G", "", "00EFG"),
			new CountryDialRulesRecord(291, "291", "Eritrea", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(290, "290", "St. Helena", "G", "", "00EFG"),
			new CountryDialRulesRecord(269, "2691", "Comoros", "G", "", "10EFG"),
			new CountryDialRulesRecord(269, "269", "Mayotte", "G", "", "00EFG"),
			new CountryDialRulesRecord(268, "268", "Swaziland", "G", "", "00EFG"),
			new CountryDialRulesRecord(267, "267", "Botswana", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(266, "266", "Lesotho", "G", "", "00EFG"),
			new CountryDialRulesRecord(265, "265", "Malawi", "G", "", "101EFG"),
			new CountryDialRulesRecord(264, "264", "Namibia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(263, "263", "Zimbabwe", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(262, "262", "Reunion", "0IG", "0IG", "00EFG"),
			new CountryDialRulesRecord(261, "261", "Madagascar", "G", "", "00EFG"),
			new CountryDialRulesRecord(260, "260", "Zambia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(258, "258", "Mozambique", "G", "", "00EFG"),
			new CountryDialRulesRecord(257, "257", "Burundi", "G", "", "00EFG"),
			new CountryDialRulesRecord(256, "256", "Uganda", "G", "0FG", "000EFG"),
			new CountryDialRulesRecord(255, "255", "Tanzania", "G", "0FG", "000EFG"),
			new CountryDialRulesRecord(254, "254", "Kenya", "G", "0FG", "000EFG"),
			new CountryDialRulesRecord(253, "253", "Djibouti", "G", "", "00EFG"),
			new CountryDialRulesRecord(252, "252", "Somalia", "G", "", "19,EFG"),
			new CountryDialRulesRecord(251, "251", "Ethiopia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(250, "250", "Rwanda", "G", "", "00EFG"),
			new CountryDialRulesRecord(249, "249", "Sudan", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(248, "248", "Seychelles", "G", "", "00EFG"),
			new CountryDialRulesRecord(247, "247", "Ascension Island", "G", "", "01EFG"),
			new CountryDialRulesRecord(246, "246", "Diego Garcia", "G", "", "00EFG"),
			new CountryDialRulesRecord(245, "245", "Guinea-Bissau", "G", "", "099EFG"),
			new CountryDialRulesRecord(244, "244", "Angola", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(243, "243", "Congo (DRC)", "G", "", "00EFG"),
			new CountryDialRulesRecord(242, "242", "Congo", "G", "", "00EFG"),
			new CountryDialRulesRecord(241, "241", "Gabon", "G", "", "00EFG"),
			new CountryDialRulesRecord(240, "240", "Equatorial Guinea", "G", "", "00EFG"),
			new CountryDialRulesRecord(239, "239", "São Tomé and Príncipe", "G", "", "00EFG"),
			new CountryDialRulesRecord(238, "238", "Cape Verde", "G", "", "0EFG"),
			new CountryDialRulesRecord(237, "237", "Cameroon", "G", "", "00EFG"),
			new CountryDialRulesRecord(236, "236", "Central African Republic", "G", "", "19EFG"),
			new CountryDialRulesRecord(235, "235", "Chad", "G", "", "15EFG"),
			new CountryDialRulesRecord(234, "234", "Nigeria", "G", "0FG", "009EFG"),
			new CountryDialRulesRecord(233, "233", "Ghana", "G", "", "00EFG"),
			new CountryDialRulesRecord(232, "232", "Sierra Leone", "G", "IG", "00EFG"),
			new CountryDialRulesRecord(231, "231", "Liberia", "G", "", "0EFG"),
			new CountryDialRulesRecord(230, "230", "Mauritius", "G", "", "00EFG"),
			new CountryDialRulesRecord(229, "229", "Benin", "G", "", "00EFG"),
			new CountryDialRulesRecord(228, "228", "Togo", "G", "", "00EFG"),
			new CountryDialRulesRecord(227, "227", "Niger", "G", "", "00EFG"),
			new CountryDialRulesRecord(226, "226", "Burkina Faso", "G", "", "00EFG"),
			new CountryDialRulesRecord(225, "225", "Côte d’Ivoire", "G", "", "00EFG"),
			new CountryDialRulesRecord(224, "224", "Guinea", "G", "", "00EFG"),
			new CountryDialRulesRecord(223, "223", "Mali", "G", "", "00EFG"),
			new CountryDialRulesRecord(222, "222", "Mauritania", "G", "", "00EFG"),
			new CountryDialRulesRecord(221, "221", "Senegal", "G", "", "00EFG"),
			new CountryDialRulesRecord(220, "220", "Gambia, The", "G", "", "00EFG"),
			new CountryDialRulesRecord(218, "218", "Libya", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(216, "216", "Tunisia", "G", "G", "00EFG"),
			new CountryDialRulesRecord(213, "213", "Algeria", "0FG", "0FG", "00,EFG"),
			new CountryDialRulesRecord(212, "212", "Morocco", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(98, "98", "Iran", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(95, "95", "Myanmar", "G", "", "0EFG"),
			new CountryDialRulesRecord(94, "94", "Sri Lanka", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(93, "93", "Afghanistan", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(92, "92", "Pakistan", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(91, "91", "India", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(90, "90", "Turkey", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(86, "86", "China", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(84, "84", "Vietnam", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(82, "82", "Korea", "G", "N0FG", "SEFG"),
			new CountryDialRulesRecord(81, "81", "Japan", "G", "N0FG", "S010EFG"),
			new CountryDialRulesRecord(66, "66", "Thailand", "0FG", "0FG", "001EFG"),
			new CountryDialRulesRecord(65, "65", "Singapore", "G", "", "001EFG"),
			new CountryDialRulesRecord(64, "64", "New Zealand", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(63, "63", "Philippines", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(62, "62", "Indonesia", "G", "0FG", "001EFG"),
			new CountryDialRulesRecord(61, "6102", "Christmas Island", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(61, "6101", "Cocos (Keeling) Islands", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(61, "61", "Australia", "G", "0FG", "0011EFG"),
			new CountryDialRulesRecord(60, "60", "Malaysia", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(58, "58", "Venezuela", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(57, "57", "Colombia", "G", "09FG", "009EFG"),
			new CountryDialRulesRecord(56, "56", "Chile", "G", "FG", "00EFG"),
			new CountryDialRulesRecord(55, "55", "Brazil", "G", "0LFG", "00MEFG"),
			new CountryDialRulesRecord(54, "54", "Argentina", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(53, "5399", "Guantanamo Bay", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(53, "53", "Cuba", "G", "0FG", "119EFG"),
			new CountryDialRulesRecord(52, "52", "Mexico", "G", "01FG", "00EFG"),
			new CountryDialRulesRecord(51, "51", "Peru", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(49, "49", "Germany", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(48, "48", "Poland", "G", "0LFG", "00EFG"),
			new CountryDialRulesRecord(47, "471", "Svalbard", "G", "", "00EFG"),
			new CountryDialRulesRecord(47, "47", "Norway", "G", "", "00EFG"),
			new CountryDialRulesRecord(46, "46", "Sweden", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(45, "45", "Denmark", "G", "", "00EFG"),
			new CountryDialRulesRecord(44, "444", "Jersey", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(44, "443", "Isle of Man", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(44, "442", "Guernsey", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(44, "441", "Channel Islands", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(44, "44", "United Kingdom", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(43, "43", "Austria", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(41, "41", "Switzerland", "N0IG", "N0IG", "S00EFG"),
			new CountryDialRulesRecord(40, "40", "Romania", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(39, "39", "Italy", "IG", "IG", "00EFG"),
			new CountryDialRulesRecord(39, "379", "Vatican City", "IG", "IG", "00EFG"),
			new CountryDialRulesRecord(36, "36", "Hungary", "G", "06,FG", "00EFG"),
			new CountryDialRulesRecord(34, "34", "Spain", "G", "NG", "S00,EFG"),
			new CountryDialRulesRecord(33, "33", "France", "0IG", "0IG", "SEFG"),
			new CountryDialRulesRecord(32, "32", "Belgium", "0FG", "0FG", "00EFG"),
			new CountryDialRulesRecord(31, "31", "Netherlands", "G", "0FG", "00EFG"),
			new CountryDialRulesRecord(30, "30", "Greece", "G", "G", "00EFG"),
			new CountryDialRulesRecord(27, "27", "South Africa", "G", "0FG", "09EFG"),
			new CountryDialRulesRecord(20, "20", "Egypt", "G", "0FG", "00EFG"),
			// common code exceptions
			new CountryDialRulesRecord(7, "705", "Kazakhstan", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(7, "7", "Russia", "G", "8WFG", "8W10EFG"),
			new CountryDialRulesRecord(1, "124", "Guam", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "123", "Virgin Islands", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "122", "St. Lucia", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "121", "Puerto Rico", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "118", "Turks and Caicos Islands", "G", "1FG", "0EFG"),
			new CountryDialRulesRecord(1, "117", "Trinidad and Tobago", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "116", "St. Vincent and the Grenadines", "G", "1FG", "0EFG"),
			new CountryDialRulesRecord(1, "115", "St. Kitts and Nevis", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "113", "Montserrat", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "112", "Jamaica", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "111", "Grenada", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "110", "Dominican Republic", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "109", "Dominica", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "108", "Cayman Islands", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "107", "Canada", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "106", "Virgin Islands, British", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "105", "Bermuda", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "104", "Barbados", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "103", "Bahamas, The", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "102", "Antigua and Barbuda", "G", "1FG", "011EFG"),
			new CountryDialRulesRecord(1, "101", "Anguilla", "G", "1FG", "011EFG"),
			// common code default
			new CountryDialRulesRecord(1, "1", "North America", "G", "NFG", "S011EFG")
		};

		/// <summary>
		/// One table row, declared as a struct so that every lookup hands back a copy and callers
		/// can't change the shared table through a returned record.
		/// </summary>
		public struct CountryDialRulesRecord
		{
			/// <summary>
			/// Numeric calling code returned by GetCountryCodeFromNumber; several rows share one
			/// value, as 44 does for "441" to "444", and 0 appears only in the not-found record.
			/// </summary>
			public uint CountryCode;
			/// <summary>
			/// The prefix string that lookups compare against; it can be longer than the calling
			/// code, as "6101" is under 61, or differ from it, as "379" is under 39.
			/// </summary>
			public string ListEntry;
			/// <summary>
			/// Display name only; no lookup compares against it.
			/// </summary>
			public string Name;
			/// <summary>
			/// Dial rule strings mix digits with letters and commas; GetRuleDigits reduces such a
			/// string to its digits alone.
			/// </summary>
			public string SameAreaRule;
			/// <summary>
			/// Empty for many rows, in which case GetRuleDigits would return an empty string for
			/// it.
			/// </summary>
			public string LongDistanceRule;
			/// <summary>
			/// For most rows this rule starts with digits, such as "00" or "011" followed by
			/// letters.
			/// </summary>
			public string InternationalRule;
			
			/// <summary>
			/// Takes the six values in field order, matching the order used in every table entry.
			/// </summary>
			public CountryDialRulesRecord(uint CountryCode, 
				string ListEntry, 
				string Name, 
				string SameAreaRule, 
				string LongDistanceRule, 
				string InternationalRule)
			{
				// The this. qualifier is needed because each parameter has the same name as the
				// field it sets; without it the statement would assign the parameter to itself.
				this.CountryCode = CountryCode;
				this.ListEntry = ListEntry;
				this.Name = Name;
				this.SameAreaRule = SameAreaRule;
				this.LongDistanceRule = LongDistanceRule;
				this.InternationalRule = InternationalRule;
			}
		}
	}
}
