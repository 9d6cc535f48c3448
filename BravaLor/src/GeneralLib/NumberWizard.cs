/*
 * Normalizes phone numbers relative to a home country and an optional area code, producing a
 * dialable form, an international "+" form or a national form. The constructor cleans the country
 * code, falls back to "31" when the rules lookup returns CountryCode 0, and caches that country's
 * access codes, minimal subscriber length and name from CountryCodeDialRules. Each public
 * formatter runs the same pipeline: PreProcessNumber reduces the input to digits with an optional
 * leading plus and applies per-country guesses about which bare numbers are international.
 * InterpretNumber then classifies the result into a NumberInfoRecord, and a switch on its Format
 * builds the output. The info and error strings pass by ref through InterpretNumber, and a
 * non-empty error makes each formatter give up early.
 */
using System;
using System.Collections.Generic;

namespace BravaLor.GeneralLib
{
    public class NumberWizard
    {
		/// <summary>
		/// Categories that InterpretNumber assigns; every formatter switches on them to pick its
		/// output shape.
		/// </summary>
		protected enum NumberFormat { Undefined, International, Internal, NationalDialableOnly, NationalFull, NationalShort};
		/// <summary>
		/// Result of InterpretNumber: NationalNumberPart holds the number without '+', country code
		/// or leading long-distance access code, and UseAreaCode is set only for NationalShort
		/// numbers; DialableNumber prepends Prefix to its result.
		/// </summary>
		protected struct NumberInfoRecord { public string CountryCode; public NumberFormat Format; public string LongDistanceAccessCode; public string NationalNumberPart; public string Prefix; public bool UseAreaCode; };
        /// <summary>
        /// Set once by the constructor and then only read; areaCode is stored without a leading
        /// long-distance access code, so formatters can put any access code in front of it.
        /// </summary>
        private string areaCode, countryCode, countryName, internationalAccessCode, longDistanceAccessCode;
        /// <summary>
        /// Numbers no longer than this are treated as internal numbers; it also sets the length
        /// threshold before a leading international access code is rewritten to '+'.
        /// </summary>
        int minimalSubscriberLength;

        protected string PreProcessNumber(string phoneNumber)
        {
            // An empty result later makes InterpretNumber report "Empty phone number" instead of
            // throwing.
            if (string.IsNullOrEmpty(phoneNumber)) return ""; 

            char[] pn = phoneNumber.ToCharArray();
            string pln = "";
            // Keeps digits, and a '+' only while nothing has been kept yet, so "+31 (0)20-123"
            // becomes "+31020123" and a later plus is dropped.
            for (int i = 0; i < pn.Length; i++) if (char.IsDigit(pn[i]) || (pn[i] == '+' && pln.Length == 0)) pln = pln + pn[i].ToString();

            // Rewrites the home international access code to '+' only when the number is longer
            // than access code plus home country code plus minimal subscriber length, so short
            // numbers that happen to start with those digits are left alone.
            if ((internationalAccessCode.Length > 0) && (pln.IndexOf(internationalAccessCode) == 0) && (pln.Length > (internationalAccessCode.Length + countryCode.Length + minimalSubscriberLength)))
                pln = "+"+pln.Remove(0, internationalAccessCode.Length);
			
            // The guard is needed because the checks below index pln[0]. The North American check
            // reads the unfiltered input, so "(212) 555-1234" gives ten digits and becomes
            // "+12125551234".
            if (!string.IsNullOrEmpty(pln))
            {
                // numbers written as (xxx) followed by seven digits are taken as North American numbers
                if ((countryCode != "1") && (pln.Length == 10) && phoneNumber.StartsWith("(") && !phoneNumber.StartsWith("(0") && (phoneNumber.Substring(4, 1) == ")"))
                    pln = "+1" + pln;

                // Drops the character at index 3, so "+49030..." becomes "+4930...".
                if (pln.StartsWith("+490"))
                    pln = pln.Remove(3, 1);

                // With home country "1", a bare number longer than 10 digits that doesn't start
                // with 0 and isn't a national service number is taken as international:
                // "12125551234" becomes "+12125551234".
                if ((countryCode == "1") && !pln.StartsWith("+"))
                    if ((pln.Length > 10) && (pln[0] != '0') && !CountryCodeDialRules.IsNationalServiceNumber( countryCode, pln)) pln = "+" + pln;

                // For "31", nine bare digits get a leading 0 and are treated as national
                // ("201234567" becomes "0201234567"), while ten or more get a '+'.
                if (countryCode == "31")
                    if ((pln[0] != '0') && (pln[0] != '+') && !CountryCodeDialRules.IsNationalServiceNumber(countryCode, pln))
                        switch (pln.Length) {
                            case 9: pln = "0" + pln;
                                break;
                            default: if (pln.Length >= 10 && !pln.StartsWith("+")) pln = "+" + pln;
                                break;
                        }

                // Same length rule as for "31": nine digits get a leading 0, ten or more get a
                // '+'.
                if (countryCode == "32")
                    if (pln[0] != '0' && pln[0] != '+' && !CountryCodeDialRules.IsNationalServiceNumber(countryCode, pln))
                        switch (pln.Length) 
                        {
                            case 9: 
                                pln = "0" + pln;
                                break;
                            default: if (pln.Length >= 10 && !pln.StartsWith ("+")) pln = "+"+pln;
                                     break;
                        }

                // For "33", numbers of at least 10 digits that start with one of the listed
                // two-digit prefixes lose those two digits and gain '+': "0044201234567" becomes
                // "+44201234567".
                if (countryCode == "33") 
                    if (pln[0] != '+')
			            if (pln.Length >= 10 && (pln.Substring(0,2) == "00" || pln.Substring(0,2) == "40" || pln.Substring(0,2) == "50" || pln.Substring(0,2) == "70" || pln.Substring(0,2) == "90" )) 
                            pln = "+" + pln.Remove(0,2);

                // For "44", ten bare digits get a leading 0, and eleven or more get a '+'.
                if (countryCode == "44") 
                    if (pln[0] != '0' && pln[0] != '+' && !CountryCodeDialRules.IsNationalServiceNumber(countryCode, pln))
                        switch (pln.Length) 
                        {
                            case 10: pln = "0" + pln;
                                     break;
                            default: if (pln.Length >= 11 && !pln.StartsWith ("+")) pln = "+"+pln;
                                     break;
                        }

                // Homes "60" and "61" use the same rule as "1": more than 10 bare digits that
                // don't start with 0 are taken as international.
                if (countryCode == "60")
                    if (pln.Length > 10 && pln[0] != '+' && pln[0] != '0' && !CountryCodeDialRules.IsNationalServiceNumber(countryCode, pln)) pln = "+" + pln;

                if (countryCode == "61")
                    if (pln.Length > 10 && pln[0] != '+' && pln[0] != '0' && !CountryCodeDialRules.IsNationalServiceNumber(countryCode, pln)) pln = "+" + pln;

             //    countryCode local defaults
             //    "1" .....  US and Canada to international format ( longer than 10 digits )
             //    "31" .....  NL to international format ( begins with '0', '+', or is of length 10 or more)
             //    "32" .....  BE to international format ( begins with '0', '+', or is of length 10 or more)
             //    "33" .....  FR to international format ( begins with '+')
             //    "44" .....  UK to international format ( begins with '0', '+', or is of length 11 or more)
             //    "60" .....  MY to international format ( longer than 10 digits )
             //    "61" .....  AU to international format ( longer than 10 digits )
            
            }
            // A result without '+' is read by InterpretNumber as an internal or national number of
            // the home country.
            return pln;
        }


        /// <summary>
        /// Expects preprocessed, non-null input. It fills info on success and error on failure, and
        /// on error it returns a partly filled record that callers don't format.
        /// </summary>
        protected NumberInfoRecord InterpretNumber(string phoneNumber, ref string info, ref string error)
        {
            NumberInfoRecord nir = new NumberInfoRecord();
            // The record keeps its default Format, Undefined, on this path.
            if (phoneNumber == "" || phoneNumber == "+") { error = "Empty phone number"; return nir; }
            if (phoneNumber.IndexOf('+') == 0)
            {
                nir.Format = NumberFormat.International;
                // The country is found from the leading digits, and the long-distance code comes
                // from that country's rules, not the home country's.
                CountryCodeDialRules.CountryDialRulesRecord cdr = CountryCodeDialRules.GetCountryDialRulesFromDestinationNumber(phoneNumber);
                nir.CountryCode = cdr.ListEntry;
                nir.LongDistanceAccessCode = CountryCodeDialRules.GetRuleDigits(cdr.LongDistanceRule);
                info = "international format; CountryCode=" + nir.CountryCode + " (" + cdr.Name + ") ";
                // Example: "+3112345" with a minimal subscriber length of 7 has 8 characters,
                // fewer than 1+2+7=10, so it is rejected as too short.
                if (phoneNumber.Length < (1 + nir.CountryCode.Length + CountryCodeDialRules.GetCountryMinimalSubscriberLength(nir.CountryCode)))
                {
                    // "too short" check
                    error = "subscriber number too short";
                    nir.NationalNumberPart = "";
                }
                else
                {
                    // Strips '+' and the country code, then a leading long-distance code:
                    // "+31020..." gives "020..." and then "20..." when that code is "0". An empty
                    // code matches at index 0 but removes nothing.
                    nir.NationalNumberPart = phoneNumber.Substring(nir.CountryCode.Length + 1);
                    // check for the need to omit Long Distance Access Code
                    if (nir.NationalNumberPart.IndexOf(nir.LongDistanceAccessCode) == 0) nir.NationalNumberPart = nir.NationalNumberPart.Remove(0, nir.LongDistanceAccessCode.Length);
                }
            }
            else
            {
                // Without a '+', the number is read against the home country's settings.
                nir.CountryCode = countryCode;
                nir.LongDistanceAccessCode = longDistanceAccessCode;
                info = "CountryCode=" + nir.CountryCode + " (" + countryName + ") ";
                if (phoneNumber.Length <= minimalSubscriberLength)
                {
                    nir.Format = NumberFormat.Internal;
                    nir.NationalNumberPart = phoneNumber;
                    info = info + "; short format; internal number";
                }
                else if (longDistanceAccessCode == "" || phoneNumber.IndexOf(longDistanceAccessCode) == 0)
                {
                    nir.Format = NumberFormat.NationalFull;
                    nir.NationalNumberPart = phoneNumber.Substring(longDistanceAccessCode.Length);
                    info = info + "; national format; full number";
                }
                else
                {
                    nir.Format = NumberFormat.NationalShort;
                    nir.NationalNumberPart = phoneNumber;
                    nir.UseAreaCode = true;
                    info = info + "; national format; local number";
                }
            }

            return nir;
        }



        public NumberWizard(string countryCode, string areaCode = "")
        {
 
            // Keeps digits only and skips zeros until a nonzero digit appears, so "+0031" and
            // "0031" both become "31".
            this.countryCode = "";
            if (!string.IsNullOrEmpty(countryCode))
            foreach (char c in countryCode) //reformat countryCode
                if (char.IsDigit(c) && !(c == '0' && this.countryCode == "")) this.countryCode = this.countryCode + c.ToString();

            CountryCodeDialRules.CountryDialRulesRecord cdr;
            cdr = CountryCodeDialRules.GetCountryDialRules(this.countryCode);
  
            // verify countrycode, by default use NL
            if (cdr.CountryCode == 0)
            {
                // A lookup returning CountryCode 0 counts as unknown, and the rules are fetched
                // again so every cached field matches the fallback country.
                this.countryCode = "31";
                cdr = CountryCodeDialRules.GetCountryDialRules(this.countryCode);
            }

			// Both codes are read as digit strings from the country's rules; PreProcessNumber and
			// InterpretNumber compare number prefixes against them.
			internationalAccessCode = CountryCodeDialRules.GetRuleDigits(cdr.InternationalRule);
            longDistanceAccessCode = CountryCodeDialRules.GetRuleDigits(cdr.LongDistanceRule);
            minimalSubscriberLength = CountryCodeDialRules.GetCountryMinimalSubscriberLength(this.countryCode);
            this.countryName = cdr.Name;
            
            //omit the long distance access code from areaCode
            if (!string.IsNullOrEmpty(areaCode) && areaCode.IndexOf(longDistanceAccessCode) == 0) this.areaCode = areaCode.Remove(0, longDistanceAccessCode.Length);
            else this.areaCode = areaCode;

        }

        public string DialableNumber(string destination, DialingNumberOptions options, out string info, out string error)
        {
            string newDestination = "";
            info = "ok";
            error = "";


            // HANDLE broken options:

            if (options.HasFlag( DialingNumberOptions.ForceInternationalFormat)
                    && !options.HasFlag( DialingNumberOptions.AllowInternationalFormatInOwnCountry))
            {
                // Forcing international format implies allowing it in the home country.
                // InterpretNumber overwrites info for any non-empty number, so this note survives
                // only for empty input.
                info = "non-valid options detected -> adding AllowInternationalFormatInOwnCountry to compensate;";
                options |= DialingNumberOptions.AllowInternationalFormatInOwnCountry;
            }

            // Prefix used for international output: the home international access code, or "+"
            // when AllowPlusSign is set.
            string iac = internationalAccessCode;
            if (options.HasFlag( DialingNumberOptions.AllowPlusSign))
            {
                iac = "+";
            }

            destination = PreProcessNumber(destination);
            NumberInfoRecord nir = this.InterpretNumber(destination, ref info , ref error); //locally inform





            if (error == "")
            {
                switch (nir.Format)
                {
                    case NumberFormat.International:
                        // A number in the home country's own international form is dialed
                        // nationally unless allowed: with home "31" and code "0", "+31201234567"
                        // becomes "0201234567".
                        if ((nir.CountryCode == countryCode) && !options.HasFlag(DialingNumberOptions.AllowInternationalFormatInOwnCountry))
                        {
                            newDestination = nir.LongDistanceAccessCode + nir.NationalNumberPart;
                        }
                        else
                        {
                            newDestination = iac + nir.CountryCode + nir.NationalNumberPart;
                        }
                        break;
                    case NumberFormat.NationalDialableOnly:
                    case NumberFormat.Internal:
                        newDestination = nir.NationalNumberPart;
                        break;
                    // A local number is dialed as it stands, unless international format is
                    // forced; then the home country and stored area code are put in front.
                    case NumberFormat.NationalShort:
                        newDestination = nir.NationalNumberPart;
                        if (options.HasFlag(DialingNumberOptions.ForceInternationalFormat))
                        {
                            newDestination = iac + countryCode + areaCode + newDestination;
                        }
                        break;
                    case NumberFormat.NationalFull:
                        // Forcing swaps the long-distance access code for the international prefix
                        // and the country code.
                        if (options.HasFlag(DialingNumberOptions.ForceInternationalFormat))
                        {
                            newDestination = iac + nir.CountryCode + nir.NationalNumberPart;
                        }
                        else
                        {
                            newDestination = nir.LongDistanceAccessCode + nir.NationalNumberPart;
                        }
                        break;
                }
                // String concatenation treats a null Prefix as empty.
                return nir.Prefix + newDestination;
            }
            else
            {
                // On error the preprocessed number is returned, not the caller's original text.
                return destination;
            }

        }


        public string InternationalFormat( string phoneNumber, out string info, out string error)
        {
            // Exceptions from preprocessing, interpretation or the rules lookups become an error
            // message and an empty result.
            try {
                info ="ok";
                error = "";

                phoneNumber = PreProcessNumber(phoneNumber);
                NumberInfoRecord nir = InterpretNumber(phoneNumber, ref info, ref error);

                if (error == "")
                {
                    switch (nir.Format)
                    {
                        case NumberFormat.International:
                            // An international number and a full national number give the same "+"
                            // form, built from the country code and the stripped national part.
                            return "+" + nir.CountryCode + nir.NationalNumberPart;
                        case NumberFormat.Internal:
                            return nir.NationalNumberPart;
                        case NumberFormat.NationalDialableOnly:
                            return "";
                        case NumberFormat.NationalFull:
                            return "+" + nir.CountryCode + nir.NationalNumberPart;
                        case NumberFormat.NationalShort:
                            // A local number is completed with the home country and stored area
                            // code, giving a complete "+" number.
                            if (nir.UseAreaCode)
                                return "+" + countryCode + areaCode + nir.NationalNumberPart;
                            else
                                return "+" + nir.CountryCode + nir.NationalNumberPart;
                        default:
                            return "";
                    }
                }
                else
                {
                    // Callers must read error to tell a failure apart from a NationalDialableOnly
                    // result, since both give "".
                    return "";
                }
            }
            catch (Exception e)
            {
                error = "Number normalization error: " + e.Message;
                info = "";
                return "";
            }


        }


        /// <summary>
        /// Mirrors InternationalFormat but has no exception handler, so failures in preprocessing
        /// or lookups reach the caller.
        /// </summary>
        public string NationalFormat(string phoneNumber, out string info, out string error)
        {

            info = "ok";
            error = "";

            phoneNumber = PreProcessNumber(phoneNumber);
            NumberInfoRecord nir = this.InterpretNumber(phoneNumber, ref info, ref error);

            if (error == "") 
            {
                switch (nir.Format)
                {
                    case NumberFormat.International:
                        // A home-country number becomes national by putting the long-distance code
                        // back; a foreign number keeps its "+" form.
                        if (nir.CountryCode == countryCode)
                        { return nir.LongDistanceAccessCode + nir.NationalNumberPart; }
                        else
                        { return "+" + nir.CountryCode + nir.NationalNumberPart; }
                    case NumberFormat.Internal:
                        return nir.NationalNumberPart;
                    case NumberFormat.NationalDialableOnly:
                        return "";
                    case NumberFormat.NationalFull:
                        return nir.LongDistanceAccessCode + nir.NationalNumberPart;
                    case NumberFormat.NationalShort:
                        // A local number gets the long-distance code and the area code put in
                        // front, so it can be dialed from anywhere in the country.
                        if (nir.UseAreaCode)
                            return nir.LongDistanceAccessCode + areaCode + nir.NationalNumberPart;
                        else
                            return nir.LongDistanceAccessCode + nir.NationalNumberPart;
                    default:
                        return "";
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Convenience overload; info and error are discarded, so a failure shows only as an empty
        /// string.
        /// </summary>
        public string InternationalFormat(string phoneNumber)
        {
         string info, error;
         return InternationalFormat(phoneNumber, out info, out error);
         
        }



        public string NationalFormat(string phoneNumber)
        {
            string info, error;
            return NationalFormat(phoneNumber, out info, out error);
        }


        /// <summary>
        /// Static and independent of any home-country settings; the lookup is left to
        /// CountryCodeDialRules.
        /// </summary>
        public static string GetCountryCodeFromNumber(string aNumber)
        {
           return CountryCodeDialRules.GetCountryCodeFromNumber(aNumber);
        }

    }
}
