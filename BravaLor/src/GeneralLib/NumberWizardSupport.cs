/*
 * Looks up the current Windows user's home location and turns it into a short numeric code string.
 * GetUserCountryCode asks kernel32's GetUserGeoID for the nation-level geographical id. It then
 * hands that integer to GetCountryCodeFromUserGeo, which casts it to the GeoCodes enum and picks a
 * string in one large switch. Any id the switch does not name keeps the preset value "31". Nothing
 * is cached or stored between calls, so each call reads the operating-system setting afresh and
 * the class holds no shared state.
 */
namespace BravaLor.GeneralLib
{
    /// <summary>
    /// Static holder whose only public entry point is GetUserCountryCode. The two nested enums have
    /// no access modifier, so they default to private, and the native declaration and the switch
    /// method are private too. Callers outside this class see just the returned string and never
    /// the ids or enum names.
    /// </summary>
    public static class NumberWizardSupport
    {
        /// <summary>
        /// Selects which level of location GetUserGeoID reports. The underlying type is int, so a
        /// member is marshalled to the native call as its plain number. These numbers must stay
        /// equal to the Windows GEOCLASS constants, because the value is passed through as-is and
        /// the native side knows nothing of the C# names.
        /// </summary>
        enum GeoClass
        {
            /// <summary>
            /// Nation level, the class GetUserCountryCode requests. The id returned at this level
            /// is the one looked up against the GeoCodes members below.
            /// </summary>
            Nation = 16,
            /// <summary>
            /// Region level, matching the Windows constant for the coarser region class.
            /// </summary>
            Region = 14,
        }

        /// <summary>
        /// Names the geographical ids that GetUserGeoID can return at nation level, so the switch
        /// can test them by name. Members are explicit and sparse rather than sequential: there is
        /// no member for 0, 1, 13 or 15, and the list jumps from 276 to 300 and later to five- to
        /// nine-digit ids. Each number must be unique, because every member appears as its own case
        /// label, and two equal constants there fail to compile. Casting an int to this enum never
        /// checks membership, so an unknown id still reaches the switch and simply matches no case.
        /// </summary>
        enum GeoCodes
        {
            /// <summary>
            /// Lowest member value. Ids below 2, including 0 and any negative number, have no
            /// member and leave the switch's preset result in place.
            /// </summary>
            GEO_ANTIGUAANDBARBUDA = 2,
            GEO_AFGHANISTAN = 3,
            GEO_ALGERIA = 4,
            GEO_AZERBAIJAN = 5,
            GEO_ALBANIA = 6,
            GEO_ARMENIA = 7,
            GEO_ANDORRA = 8,
            GEO_ANGOLA = 9,
            GEO_AMERICANSAMOA = 10,
            GEO_ARGENTINA = 11,
            GEO_AUSTRALIA = 12,
            GEO_AUSTRIA = 14,
            GEO_BAHRAIN = 17,
            GEO_BARBADOS = 18,
            GEO_BOTSWANA = 19,
            GEO_BERMUDA = 20,
            GEO_BELGIUM = 21,
            GEO_THEBAHAMAS = 22,
            GEO_BANGLADESH = 23,
            GEO_BELIZE = 24,
            GEO_BOSNIAANDHERZEGOVINA = 25,
            GEO_BOLIVIA = 26,
            /// <summary>
            /// Members are listed in ascending numeric order rather than by name. That is why this
            /// entry, 27, sits between 26 and 28 among names starting with B. The switch does not
            /// depend on this order.
            /// </summary>
            GEO_MYANMAR = 27,
            GEO_BENIN = 28,
            GEO_BELARUS = 29,
            GEO_SOLOMONISLANDS = 30,
            GEO_BRAZIL = 32,
            GEO_BHUTAN = 34,
            GEO_BULGARIA = 35,
            GEO_BRUNEI = 37,
            GEO_BURUNDI = 38,
            GEO_CANADA = 39,
            GEO_CAMBODIA = 40,
            GEO_CHAD = 41,
            GEO_SRILANKA = 42,
            GEO_CONGO = 43,
            GEO_CONGODRC = 44,
            GEO_CHINA = 45,
            GEO_CHILE = 46,
            GEO_CAMEROON = 49,
            GEO_COMOROS = 50,
            GEO_COLOMBIA = 51,
            GEO_COSTARICA = 54,
            GEO_CENTRALAFRICANREPUBLIC = 55,
            GEO_CUBA = 56,
            GEO_CAPEVERDE = 57,
            GEO_CYPRUS = 59,
            GEO_DENMARK = 61,
            GEO_DJIBOUTI = 62,
            GEO_DOMINICA = 63,
            GEO_DOMINICANREPUBLIC = 65,
            GEO_ECUADOR = 66,
            GEO_EGYPT = 67,
            GEO_IRELAND = 68,
            GEO_EQUATORIALGUINEA = 69,
            GEO_ESTONIA = 70,
            GEO_ERITREA = 71,
            GEO_ELSALVADOR = 72,
            GEO_ETHIOPIA = 73,
            GEO_CZECHREPUBLIC = 75,
            GEO_FINLAND = 77,
            GEO_FIJIISLANDS = 78,
            GEO_MICRONESIA = 80,
            GEO_FAROEISLANDS = 81,
            GEO_FRANCE = 84,
            GEO_THEGAMBIA = 86,
            GEO_GABON = 87,
            GEO_GEORGIA = 88,
            GEO_GHANA = 89,
            GEO_GIBRALTAR = 90,
            GEO_GRENADA = 91,
            GEO_GREENLAND = 93,
            GEO_GERMANY = 94,
            GEO_GREECE = 98,
            GEO_GUATEMALA = 99,
            GEO_GUINEA = 100,
            GEO_GUYANA = 101,
            GEO_HAITI = 103,
            GEO_HONGKONGSAR = 104,
            GEO_HONDURAS = 106,
            GEO_CROATIA = 108,
            GEO_HUNGARY = 109,
            GEO_ICELAND = 110,
            GEO_INDONESIA = 111,
            GEO_INDIA = 113,
            GEO_BRITISHINDIANOCEANTERRITORY = 114,
            GEO_IRAN = 115,
            GEO_ISRAEL = 117,
            GEO_ITALY = 118,
            GEO_COTEDIVOIRE = 119,
            GEO_IRAQ = 121,
            GEO_JAPAN = 122,
            GEO_JAMAICA = 124,
            GEO_JANMAYEN = 125,
            GEO_JORDAN = 126,
            GEO_JOHNSTONATOLL = 127,
            GEO_KENYA = 129,
            GEO_KYRGYZSTAN = 130,
            GEO_NORTHKOREA = 131,
            GEO_KIRIBATI = 133,
            GEO_KOREA = 134,
            GEO_KUWAIT = 136,
            GEO_KAZAKHSTAN = 137,
            GEO_LAOS = 138,
            GEO_LEBANON = 139,
            GEO_LATVIA = 140,
            GEO_LITHUANIA = 141,
            GEO_LIBERIA = 142,
            GEO_SLOVAKIA = 143,
            GEO_LIECHTENSTEIN = 145,
            GEO_LESOTHO = 146,
            GEO_LUXEMBOURG = 147,
            GEO_LIBYA = 148,
            GEO_MADAGASCAR = 149,
            GEO_MACAOSAR = 151,
            GEO_MOLDOVA = 152,
            GEO_MONGOLIA = 154,
            GEO_MALAWI = 156,
            GEO_MALI = 157,
            GEO_MONACO = 158,
            GEO_MOROCCO = 159,
            GEO_MAURITIUS = 160,
            GEO_MAURITANIA = 162,
            GEO_MALTA = 163,
            GEO_OMAN = 164,
            GEO_MALDIVES = 165,
            GEO_MEXICO = 166,
            GEO_MALAYSIA = 167,
            GEO_MOZAMBIQUE = 168,
            GEO_NIGER = 173,
            GEO_VANUATU = 174,
            GEO_NIGERIA = 175,
            GEO_NETHERLANDS = 176,
            GEO_NORWAY = 177,
            GEO_NEPAL = 178,
            GEO_NAURU = 180,
            GEO_SURINAME = 181,
            GEO_NICARAGUA = 182,
            GEO_NEWZEALAND = 183,
            GEO_PALESTINIANAUTHORITY = 184,
            GEO_PARAGUAY = 185,
            GEO_PERU = 187,
            GEO_PAKISTAN = 190,
            GEO_POLAND = 191,
            GEO_PANAMA = 192,
            GEO_PORTUGAL = 193,
            GEO_PAPUANEWGUINEA = 194,
            GEO_PALAU = 195,
            GEO_GUINEABISSAU = 196,
            GEO_QATAR = 197,
            GEO_REUNION = 198,
            GEO_MARSHALLISLANDS = 199,
            GEO_ROMANIA = 200,
            GEO_PHILIPPINES = 201,
            GEO_PUERTORICO = 202,
            GEO_RUSSIA = 203,
            GEO_RWANDA = 204,
            GEO_SAUDIARABIA = 205,
            GEO_STPIERREANDMIQUELON = 206,
            GEO_STKITTSANDNEVIS = 207,
            GEO_SEYCHELLES = 208,
            GEO_SOUTHAFRICA = 209,
            GEO_SENEGAL = 210,
            GEO_SLOVENIA = 212,
            GEO_SIERRALEONE = 213,
            GEO_SANMARINO = 214,
            GEO_SINGAPORE = 215,
            GEO_SOMALIA = 216,
            GEO_SPAIN = 217,
            GEO_STLUCIA = 218,
            GEO_SUDAN = 219,
            GEO_SVALBARD = 220,
            GEO_SWEDEN = 221,
            GEO_SYRIA = 222,
            GEO_SWITZERLAND = 223,
            GEO_UNITEDARABEMIRATES = 224,
            GEO_TRINIDADANDTOBAGO = 225,
            GEO_THAILAND = 227,
            GEO_TAJIKISTAN = 228,
            GEO_TONGA = 231,
            GEO_TOGO = 232,
            GEO_SAOTOMEANDPRINCIPE = 233,
            GEO_TUNISIA = 234,
            GEO_TURKEY = 235,
            GEO_TUVALU = 236,
            GEO_TAIWAN = 237,
            GEO_TURKMENISTAN = 238,
            GEO_TANZANIA = 239,
            GEO_UGANDA = 240,
            GEO_UKRAINE = 241,
            GEO_UNITEDKINGDOM = 242,
            GEO_UNITEDSTATES = 244,
            GEO_BURKINAFASO = 245,
            GEO_URUGUAY = 246,
            GEO_UZBEKISTAN = 247,
            GEO_STVINCENTANDTHEGRENADINES = 248,
            GEO_VENEZUELA = 249,
            GEO_VIETNAM = 251,
            /// <summary>
            /// Distinct from GEO_VIRGINISLANDSBRITISH further down (351). Similar names do not
            /// share an id, and each needs its own case to be matched.
            /// </summary>
            GEO_VIRGINISLANDS = 252,
            GEO_VATICANCITY = 253,
            GEO_NAMIBIA = 254,
            GEO_WESTERNSAHARAD = 257,
            GEO_WAKEISLAND = 258,
            GEO_SAMOA = 259,
            GEO_SWAZILAND = 260,
            GEO_YEMEN = 261,
            GEO_ZAMBIA = 263,
            GEO_ZIMBABWE = 264,
            /// <summary>
            /// This id (269), GEO_MONTENEGRO (270) and GEO_SERBIA (271) are three separate members.
            /// A machine reporting any one of them reaches a different case label.
            /// </summary>
            GEO_SERBIAANDMONTENEGROF = 269,
            GEO_MONTENEGRO = 270,
            GEO_SERBIA = 271,
            GEO_CURACAO = 273,
            GEO_SOUTHSUDAN = 276,
            /// <summary>
            /// From here the ids resume at 300 instead of continuing after 276. Numbers in between
            /// have no member and therefore return the preset string.
            /// </summary>
            GEO_ANGUILLA = 300,
            GEO_ANTARCTICA = 301,
            GEO_ARUBA = 302,
            GEO_ASCENSIONISLAND = 303,
            GEO_ASHMOREANDCARTIERISLANDS = 304,
            GEO_BAKERISLAND = 305,
            GEO_BOUVETISLAND = 306,
            GEO_CAYMANISLANDS = 307,
            GEO_CHRISTMASISLAND = 309,
            GEO_CLIPPERTONISLAND = 310,
            GEO_COCOSKEELINGISLANDS = 311,
            GEO_COOKISLANDS = 312,
            GEO_CORALSEAISLANDS = 313,
            GEO_DIEGOGARCIA = 314,
            GEO_FALKLANDISLANDSISLASMALVINAS = 315,
            GEO_FRENCHGUIANA = 317,
            GEO_FRENCHPOLYNESIA = 318,
            GEO_FRENCHSOUTHERNANDANTARCTICLANDS = 319,
            GEO_GUADELOUPE = 321,
            GEO_GUAM = 322,
            GEO_GUANTANAMOBAY = 323,
            GEO_GUERNSEY = 324,
            GEO_HEARDISLANDANDMCDONALDISLANDS = 325,
            GEO_HOWLANDISLAND = 326,
            GEO_JARVISISLAND = 327,
            GEO_JERSEY = 328,
            GEO_KINGMANREEF = 329,
            GEO_MARTINIQUE = 330,
            GEO_MAYOTTE = 331,
            GEO_MONTSERRAT = 332,
            GEO_NEWCALEDONIA = 334,
            GEO_NIUE = 335,
            GEO_NORFOLKISLAND = 336,
            GEO_NORTHERNMARIANAISLANDS = 337,
            GEO_PALMYRAATOLL = 338,
            GEO_PITCAIRNISLANDS = 339,
            GEO_ROTAISLAND = 340,
            GEO_SAIPAN = 341,
            GEO_SOUTHGEORGIAANDTHESOUTHSANDWICHISLANDS = 342,
            GEO_STHELENA = 343,
            GEO_TINIANISLAND = 346,
            GEO_TOKELAU = 347,
            GEO_TRISTANDACUNHA = 348,
            GEO_TURKSANDCAICOSISLANDS = 349,
            GEO_VIRGINISLANDSBRITISH = 351,
            GEO_WALLISANDFUTUNA = 352,
            /// <summary>
            /// Ids from here on are far larger than the rest, up to 161832258. That still fits in a
            /// signed 32-bit int, whose maximum is 2147483647, so the enum's int base and the int
            /// returned by GetUserGeoID hold them without overflow.
            /// </summary>
            GEO_ISLEOFMAN = 15126,
            GEO_FORMERYUGOSLAVREPUBLICOFMACEDONIA = 19618,
            GEO_MIDWAYISLANDS = 21242,
            GEO_SINTMAARTENDUTCH = 30967,
            GEO_SAINTMARTINFRENCH = 31706,
            GEO_DEMOCRATICREPUBLICOFTIMORLESTE = 7299303,
            GEO_ALANDISLANDS = 10028789,
            GEO_SAINTBARTHELEMY = 161832015,
            GEO_USMINOROUTLYINGISLANDS = 161832256,
            /// <summary>
            /// Largest member. A new location added to the table needs both a member here with its
            /// exact native id and a case in GetCountryCodeFromUserGeo. A member without a case
            /// returns the preset string, just like an unknown id.
            /// </summary>
            GEO_BONAIRESAINTEUSTATIUSANDSABA = 161832258,
        }

        /// <summary>
        /// Declares the Windows API that reads the user's geographical location id for the given
        /// class. ExactSpelling stops the runtime from also probing for names with an A or W
        /// suffix. SetLastError lets a caller read the native error code through
        /// Marshal.GetLastWin32Error right after the call. StdCall is the Win32 calling convention.
        /// The import binds on first use, so on a system without kernel32.dll, GetUserCountryCode
        /// throws DllNotFoundException instead of returning the preset string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int GetUserGeoID(GeoClass geoClass);

        /// <summary>
        /// Maps a nation-level geographical id to its code string by casting to GeoCodes and
        /// switching on the result. The string starts as "31", and a matching case overwrites it
        /// once and breaks. With no match, including 0, negative numbers, gaps in the numbering and
        /// ids absent from this table, the preset value is returned. Every value it can return is
        /// one to three decimal digits, with no plus sign and no leading zero, and is never null or
        /// empty. Example: 94 casts to GEO_GERMANY and returns "49", while 13 has no member and
        /// returns "31".
        /// </summary>
        private static string GetCountryCodeFromUserGeo(int geoId)
        {
            // Preset result for any id the switch does not match. Changing this literal alters the
            // answer for every unmatched id. It leaves every case untouched, including the cases
            // that assign "31" themselves.
            string result = "31";
            // The cast reinterprets the int without validation, so the switch compares the raw
            // number against each case constant. Example: geoId 244 equals GEO_UNITEDSTATES and
            // selects "1". geoId 243 equals no member, skips every case and keeps "31".
            switch ((GeoCodes)geoId)
            {
                // Each case assigns and then breaks. C# forbids falling from one non-empty case
                // into the next, so every break is required even though the only statement after
                // the switch is the return.
                case GeoCodes.GEO_ANTIGUAANDBARBUDA:
                    result = "1";
                    break;
                case GeoCodes.GEO_AFGHANISTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_ALGERIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_AZERBAIJAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_ALBANIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ARMENIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ANDORRA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ANGOLA:
                    result = "31";
                    break;
                // Shares "1" with Antigua and Barbuda, Canada, Jamaica and the United States.
                // Several ids can map to one string, so the result cannot be reversed to recover
                // the id it came from.
                case GeoCodes.GEO_AMERICANSAMOA:
                    result = "1";
                    break;
                case GeoCodes.GEO_ARGENTINA:
                    result = "31";
                    break;
                // One of the two-digit values. Returned strings range from one character ("1") to
                // three ("353"), so code that pads, slices or prepends to the result must not
                // assume a fixed width.
                case GeoCodes.GEO_AUSTRALIA:
                    result = "61";
                    break;
                case GeoCodes.GEO_AUSTRIA:
                    result = "43";
                    break;
                case GeoCodes.GEO_BAHRAIN:
                    result = "31";
                    break;
                case GeoCodes.GEO_BARBADOS:
                    result = "31";
                    break;
                case GeoCodes.GEO_BOTSWANA:
                    result = "31";
                    break;
                case GeoCodes.GEO_BERMUDA:
                    result = "31";
                    break;
                case GeoCodes.GEO_BELGIUM:
                    result = "32";
                    break;
                case GeoCodes.GEO_THEBAHAMAS:
                    result = "31";
                    break;
                case GeoCodes.GEO_BANGLADESH:
                    result = "31";
                    break;
                case GeoCodes.GEO_BELIZE:
                    result = "31";
                    break;
                case GeoCodes.GEO_BOSNIAANDHERZEGOVINA:
                    result = "31";
                    break;
                case GeoCodes.GEO_BOLIVIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MYANMAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_BENIN:
                    result = "31";
                    break;
                case GeoCodes.GEO_BELARUS:
                    result = "31";
                    break;
                case GeoCodes.GEO_SOLOMONISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_BRAZIL:
                    result = "55";
                    break;
                case GeoCodes.GEO_BHUTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_BULGARIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_BRUNEI:
                    result = "31";
                    break;
                case GeoCodes.GEO_BURUNDI:
                    result = "31";
                    break;
                case GeoCodes.GEO_CANADA:
                    result = "1";
                    break;
                case GeoCodes.GEO_CAMBODIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_CHAD:
                    result = "31";
                    break;
                case GeoCodes.GEO_SRILANKA:
                    result = "31";
                    break;
                case GeoCodes.GEO_CONGO:
                    result = "31";
                    break;
                case GeoCodes.GEO_CONGODRC:
                    result = "31";
                    break;
                case GeoCodes.GEO_CHINA:
                    result = "86";
                    break;
                case GeoCodes.GEO_CHILE:
                    result = "31";
                    break;
                case GeoCodes.GEO_CAMEROON:
                    result = "31";
                    break;
                case GeoCodes.GEO_COMOROS:
                    result = "31";
                    break;
                case GeoCodes.GEO_COLOMBIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_COSTARICA:
                    result = "31";
                    break;
                case GeoCodes.GEO_CENTRALAFRICANREPUBLIC:
                    result = "31";
                    break;
                case GeoCodes.GEO_CUBA:
                    result = "31";
                    break;
                case GeoCodes.GEO_CAPEVERDE:
                    result = "31";
                    break;
                case GeoCodes.GEO_CYPRUS:
                    result = "31";
                    break;
                case GeoCodes.GEO_DENMARK:
                    result = "45";
                    break;
                case GeoCodes.GEO_DJIBOUTI:
                    result = "31";
                    break;
                case GeoCodes.GEO_DOMINICA:
                    result = "31";
                    break;
                case GeoCodes.GEO_DOMINICANREPUBLIC:
                    result = "31";
                    break;
                case GeoCodes.GEO_ECUADOR:
                    result = "31";
                    break;
                case GeoCodes.GEO_EGYPT:
                    result = "31";
                    break;
                // Three-digit value. Because "31", "33", "34" and "353" all begin with "3",
                // comparing the result by prefix instead of by whole string can confuse them.
                case GeoCodes.GEO_IRELAND:
                    result = "353";
                    break;
                case GeoCodes.GEO_EQUATORIALGUINEA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ESTONIA:
                    result = "372";
                    break;
                case GeoCodes.GEO_ERITREA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ELSALVADOR:
                    result = "31";
                    break;
                case GeoCodes.GEO_ETHIOPIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_CZECHREPUBLIC:
                    result = "31";
                    break;
                case GeoCodes.GEO_FINLAND:
                    result = "358";
                    break;
                case GeoCodes.GEO_FIJIISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_MICRONESIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_FAROEISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_FRANCE:
                    result = "33";
                    break;
                case GeoCodes.GEO_THEGAMBIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GABON:
                    result = "31";
                    break;
                case GeoCodes.GEO_GEORGIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GHANA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GIBRALTAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_GRENADA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GREENLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_GERMANY:
                    result = "49";
                    break;
                case GeoCodes.GEO_GREECE:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUATEMALA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUINEA:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUYANA:
                    result = "31";
                    break;
                case GeoCodes.GEO_HAITI:
                    result = "31";
                    break;
                case GeoCodes.GEO_HONGKONGSAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_HONDURAS:
                    result = "31";
                    break;
                case GeoCodes.GEO_CROATIA:
                    result = "385";
                    break;
                case GeoCodes.GEO_HUNGARY:
                    result = "31";
                    break;
                case GeoCodes.GEO_ICELAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_INDONESIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_INDIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_BRITISHINDIANOCEANTERRITORY:
                    result = "31";
                    break;
                case GeoCodes.GEO_IRAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_ISRAEL:
                    result = "31";
                    break;
                case GeoCodes.GEO_ITALY:
                    result = "39";
                    break;
                case GeoCodes.GEO_COTEDIVOIRE:
                    result = "31";
                    break;
                case GeoCodes.GEO_IRAQ:
                    result = "31";
                    break;
                case GeoCodes.GEO_JAPAN:
                    result = "81";
                    break;
                case GeoCodes.GEO_JAMAICA:
                    result = "1";
                    break;
                case GeoCodes.GEO_JANMAYEN:
                    result = "31";
                    break;
                case GeoCodes.GEO_JORDAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_JOHNSTONATOLL:
                    result = "31";
                    break;
                case GeoCodes.GEO_KENYA:
                    result = "31";
                    break;
                case GeoCodes.GEO_KYRGYZSTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_NORTHKOREA:
                    result = "31";
                    break;
                case GeoCodes.GEO_KIRIBATI:
                    result = "31";
                    break;
                case GeoCodes.GEO_KOREA:
                    result = "31";
                    break;
                case GeoCodes.GEO_KUWAIT:
                    result = "31";
                    break;
                case GeoCodes.GEO_KAZAKHSTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_LAOS:
                    result = "31";
                    break;
                case GeoCodes.GEO_LEBANON:
                    result = "31";
                    break;
                case GeoCodes.GEO_LATVIA:
                    // Ids 140 and 141 are adjacent yet give "371" and "370". Neighbouring ids
                    // carry no arithmetic relation in their results, so only the table itself
                    // defines the mapping.
                    result = "371";
                    break;
                case GeoCodes.GEO_LITHUANIA:
                    result = "370";
                    break;
                case GeoCodes.GEO_LIBERIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SLOVAKIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_LIECHTENSTEIN:
                    result = "423";
                    break;
                case GeoCodes.GEO_LESOTHO:
                    result = "31";
                    break;
                case GeoCodes.GEO_LUXEMBOURG:
                    result = "352";
                    break;
                case GeoCodes.GEO_LIBYA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MADAGASCAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_MACAOSAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_MOLDOVA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MONGOLIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MALAWI:
                    result = "31";
                    break;
                case GeoCodes.GEO_MALI:
                    result = "31";
                    break;
                case GeoCodes.GEO_MONACO:
                    result = "31";
                    break;
                case GeoCodes.GEO_MOROCCO:
                    result = "31";
                    break;
                case GeoCodes.GEO_MAURITIUS:
                    result = "31";
                    break;
                case GeoCodes.GEO_MAURITANIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MALTA:
                    result = "31";
                    break;
                case GeoCodes.GEO_OMAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_MALDIVES:
                    result = "31";
                    break;
                case GeoCodes.GEO_MEXICO:
                    result = "31";
                    break;
                case GeoCodes.GEO_MALAYSIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MOZAMBIQUE:
                    result = "31";
                    break;
                // This case sits ahead of GEO_NIGER (173) although its id is 176. Case order has
                // no effect on which case runs: each label is an exact equality test, and the
                // compiler rejects duplicate labels, so at most one case can match any id.
                case GeoCodes.GEO_NETHERLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_NIGER:
                    result = "31";
                    break;
                case GeoCodes.GEO_VANUATU:
                    result = "31";
                    break;
                case GeoCodes.GEO_NIGERIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_NORWAY:
                    result = "47";
                    break;
                case GeoCodes.GEO_NEPAL:
                    result = "31";
                    break;
                case GeoCodes.GEO_NAURU:
                    result = "31";
                    break;
                case GeoCodes.GEO_SURINAME:
                    result = "31";
                    break;
                case GeoCodes.GEO_NICARAGUA:
                    result = "31";
                    break;
                case GeoCodes.GEO_NEWZEALAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_PALESTINIANAUTHORITY:
                    result = "31";
                    break;
                case GeoCodes.GEO_PARAGUAY:
                    result = "31";
                    break;
                case GeoCodes.GEO_PERU:
                    result = "31";
                    break;
                case GeoCodes.GEO_PAKISTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_POLAND:
                    result = "48";
                    break;
                case GeoCodes.GEO_PANAMA:
                    result = "31";
                    break;
                case GeoCodes.GEO_PORTUGAL:
                    result = "351";
                    break;
                case GeoCodes.GEO_PAPUANEWGUINEA:
                    result = "31";
                    break;
                case GeoCodes.GEO_PALAU:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUINEABISSAU:
                    result = "31";
                    break;
                case GeoCodes.GEO_QATAR:
                    result = "31";
                    break;
                case GeoCodes.GEO_REUNION:
                    result = "31";
                    break;
                case GeoCodes.GEO_MARSHALLISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_ROMANIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_PHILIPPINES:
                    result = "31";
                    break;
                case GeoCodes.GEO_PUERTORICO:
                    result = "31";
                    break;
                case GeoCodes.GEO_RUSSIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_RWANDA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAUDIARABIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_STPIERREANDMIQUELON:
                    result = "31";
                    break;
                case GeoCodes.GEO_STKITTSANDNEVIS:
                    result = "31";
                    break;
                case GeoCodes.GEO_SEYCHELLES:
                    result = "31";
                    break;
                case GeoCodes.GEO_SOUTHAFRICA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SENEGAL:
                    result = "31";
                    break;
                case GeoCodes.GEO_SLOVENIA:
                    result = "386";
                    break;
                case GeoCodes.GEO_SIERRALEONE:
                    result = "31";
                    break;
                case GeoCodes.GEO_SANMARINO:
                    result = "378";
                    break;
                case GeoCodes.GEO_SINGAPORE:
                    result = "31";
                    break;
                case GeoCodes.GEO_SOMALIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SPAIN:
                    result = "34";
                    break;
                case GeoCodes.GEO_STLUCIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SUDAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_SVALBARD:
                    result = "31";
                    break;
                case GeoCodes.GEO_SWEDEN:
                    result = "46";
                    break;
                case GeoCodes.GEO_SYRIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SWITZERLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_UNITEDARABEMIRATES:
                    result = "31";
                    break;
                case GeoCodes.GEO_TRINIDADANDTOBAGO:
                    result = "31";
                    break;
                case GeoCodes.GEO_THAILAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_TAJIKISTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_TONGA:
                    result = "31";
                    break;
                case GeoCodes.GEO_TOGO:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAOTOMEANDPRINCIPE:
                    result = "31";
                    break;
                case GeoCodes.GEO_TUNISIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_TURKEY:
                    result = "31";
                    break;
                case GeoCodes.GEO_TUVALU:
                    result = "31";
                    break;
                case GeoCodes.GEO_TAIWAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_TURKMENISTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_TANZANIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_UGANDA:
                    result = "31";
                    break;
                case GeoCodes.GEO_UKRAINE:
                    result = "31";
                    break;
                // Id 242 gives "44", while id 244, two apart, gives "1". This is another sign that
                // the string depends only on the exact member matched.
                case GeoCodes.GEO_UNITEDKINGDOM:
                    result = "44";
                    break;
                // Worked path through GetUserCountryCode: the native call yields 244, the cast
                // gives GEO_UNITEDSTATES, this case sets "1", and the break leads straight to the
                // return.
                case GeoCodes.GEO_UNITEDSTATES:
                    result = "1";
                    break;
                case GeoCodes.GEO_BURKINAFASO:
                    result = "31";
                    break;
                case GeoCodes.GEO_URUGUAY:
                    result = "31";
                    break;
                case GeoCodes.GEO_UZBEKISTAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_STVINCENTANDTHEGRENADINES:
                    result = "31";
                    break;
                case GeoCodes.GEO_VENEZUELA:
                    result = "31";
                    break;
                case GeoCodes.GEO_VIETNAM:
                    result = "31";
                    break;
                case GeoCodes.GEO_VIRGINISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_VATICANCITY:
                    result = "31";
                    break;
                case GeoCodes.GEO_NAMIBIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_WESTERNSAHARAD:
                    result = "31";
                    break;
                case GeoCodes.GEO_WAKEISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAMOA:
                    result = "31";
                    break;
                case GeoCodes.GEO_SWAZILAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_YEMEN:
                    result = "31";
                    break;
                case GeoCodes.GEO_ZAMBIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ZIMBABWE:
                    result = "31";
                    break;
                // This id (269) and GEO_SERBIA (271) both give "381", while GEO_MONTENEGRO (270)
                // gives "382". A machine set to either of the first two reports the same string.
                case GeoCodes.GEO_SERBIAANDMONTENEGROF:
                    result = "381";
                    break;
                case GeoCodes.GEO_MONTENEGRO:
                    result = "382";
                    break;
                case GeoCodes.GEO_SERBIA:
                    result = "381";
                    break;
                case GeoCodes.GEO_CURACAO:
                    result = "599";
                    break;
                case GeoCodes.GEO_SOUTHSUDAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_ANGUILLA:
                    result = "31";
                    break;
                case GeoCodes.GEO_ANTARCTICA:
                    result = "31";
                    break;
                // Among all ids of 300 and above, this is the only case whose value differs from
                // the preset "31".
                case GeoCodes.GEO_ARUBA:
                    result = "297";
                    break;
                case GeoCodes.GEO_ASCENSIONISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_ASHMOREANDCARTIERISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_BAKERISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_BOUVETISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_CAYMANISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_CHRISTMASISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_CLIPPERTONISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_COCOSKEELINGISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_COOKISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_CORALSEAISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_DIEGOGARCIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_FALKLANDISLANDSISLASMALVINAS:
                    result = "31";
                    break;
                case GeoCodes.GEO_FRENCHGUIANA:
                    result = "31";
                    break;
                case GeoCodes.GEO_FRENCHPOLYNESIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_FRENCHSOUTHERNANDANTARCTICLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUADELOUPE:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUAM:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUANTANAMOBAY:
                    result = "31";
                    break;
                case GeoCodes.GEO_GUERNSEY:
                    result = "31";
                    break;
                case GeoCodes.GEO_HEARDISLANDANDMCDONALDISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_HOWLANDISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_JARVISISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_JERSEY:
                    result = "31";
                    break;
                case GeoCodes.GEO_KINGMANREEF:
                    result = "31";
                    break;
                case GeoCodes.GEO_MARTINIQUE:
                    result = "31";
                    break;
                case GeoCodes.GEO_MAYOTTE:
                    result = "31";
                    break;
                case GeoCodes.GEO_MONTSERRAT:
                    result = "31";
                    break;
                case GeoCodes.GEO_NEWCALEDONIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_NIUE:
                    result = "31";
                    break;
                case GeoCodes.GEO_NORFOLKISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_NORTHERNMARIANAISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_PALMYRAATOLL:
                    result = "31";
                    break;
                case GeoCodes.GEO_PITCAIRNISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_ROTAISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAIPAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_SOUTHGEORGIAANDTHESOUTHSANDWICHISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_STHELENA:
                    result = "31";
                    break;
                case GeoCodes.GEO_TINIANISLAND:
                    result = "31";
                    break;
                case GeoCodes.GEO_TOKELAU:
                    result = "31";
                    break;
                case GeoCodes.GEO_TRISTANDACUNHA:
                    result = "31";
                    break;
                case GeoCodes.GEO_TURKSANDCAICOSISLANDS:
                    result = "31";
                    break;
                // Separate id from GEO_VIRGINISLANDS (252). Each has its own case, and both
                // currently yield "31".
                case GeoCodes.GEO_VIRGINISLANDSBRITISH:
                    result = "31";
                    break;
                case GeoCodes.GEO_WALLISANDFUTUNA:
                    result = "31";
                    break;
                // First of the large ids. The switch compares these by value like any other, so no
                // range check is needed before the cast.
                case GeoCodes.GEO_ISLEOFMAN:
                    result = "31";
                    break;
                case GeoCodes.GEO_FORMERYUGOSLAVREPUBLICOFMACEDONIA:
                    result = "31";
                    break;
                case GeoCodes.GEO_MIDWAYISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_SINTMAARTENDUTCH:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAINTMARTINFRENCH:
                    result = "31";
                    break;
                case GeoCodes.GEO_DEMOCRATICREPUBLICOFTIMORLESTE:
                    result = "31";
                    break;
                case GeoCodes.GEO_ALANDISLANDS:
                    result = "31";
                    break;
                case GeoCodes.GEO_SAINTBARTHELEMY:
                    result = "31";
                    break;
                case GeoCodes.GEO_USMINOROUTLYINGISLANDS:
                    result = "31";
                    break;
                // Last label. Any id not listed above ends at the return with the preset string.
                case GeoCodes.GEO_BONAIRESAINTEUSTATIUSANDSABA:
                    result = "31";
                    break;
            }
            // Single exit point. result is assigned before the switch, so every path returns a
            // non-null string, and the method does not throw for any int input.
            return result;
        }

        /// <summary>
        /// Public entry point that reads the location on every call with no caching, so a change to
        /// the user's location setting shows on the next call. It takes no input and returns one of
        /// the strings from the switch. It returns "31" when the setting yields an id the table
        /// does not name. The native error code is not read here, so a failure value from
        /// GetUserGeoID goes through the same lookup and receives the preset string.
        /// </summary>
        public static string GetUserCountryCode()
        {
            // Nation class is requested because the GeoCodes members are nation-level ids. The
            // returned int is passed on without any range or error check.
            int geoId = GetUserGeoID(GeoClass.Nation);
            // Example: an id of 122 maps through GEO_JAPAN to "81", and an id of 0 falls through
            // to "31".
            return GetCountryCodeFromUserGeo(geoId);
        }
    }
}
