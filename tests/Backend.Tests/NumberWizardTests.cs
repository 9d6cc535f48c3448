/*
 * Tests NumberWizard's formatting of numbers for a home country and area code, and reading the
 * country code off an international number. It also tests NumberWizardSupport picking the user's
 * country code from the USER_GEOID environment variable.
 */
using BravaLor.GeneralLib;
using System;
using Xunit;

namespace Backend.Tests
{
    public class NumberWizardTests
    {
        [Fact]
        public void NumbersOfTwoCountriesAreFormatted()
        {
            // The country code is accepted with or without +, and the area code with or without
            // its leading 0, as the Antwerp wizard below shows.
            NumberWizard _Amsterdam = new NumberWizard("+31", "020");
            Assert.Equal("+31205550101", _Amsterdam.InternationalFormat("020-555 0101"));
            // A number without an area code gets the home area prepended, so "555 0101" becomes
            // +31205550101.
            Assert.Equal("+31205550101", _Amsterdam.InternationalFormat("555 0101"));
            // The 00 international prefix is read like +, so "0032 3 555 01 04" gives +3235550104.
            Assert.Equal("+3235550104", _Amsterdam.InternationalFormat("0032 3 555 01 04"));
            Assert.Equal("0205550101", _Amsterdam.NationalFormat("+31 20 555 0101"));
            // A foreign number keeps its international form in NationalFormat.
            Assert.Equal("+3235550104", _Amsterdam.NationalFormat("+32 3 555 01 04"));
            Assert.Equal("0205550101", _Amsterdam.DialableNumber("+31205550101", 0, out _, out _));
            Assert.Equal("+31205550101", _Amsterdam.DialableNumber("0205550101", DialingNumberOptions.AllowPlusSign | DialingNumberOptions.ForceInternationalFormat, out _, out _));

            NumberWizard _Antwerp = new NumberWizard("32", "3");
            Assert.Equal("+3235550104", _Antwerp.InternationalFormat("03 555 01 04"));
            Assert.Equal("035550104", _Antwerp.NationalFormat("+3235550104"));
            // A foreign number is made dialable with 00 in place of +.
            Assert.Equal("0031205550101", _Antwerp.DialableNumber("+31 20 555 0101", 0, out _, out _));

            // A short international number keeps its plus sign.
            Assert.Equal("+35212345", _Amsterdam.InternationalFormat("+352 12345"));
            Assert.Equal("+35212345", _Antwerp.InternationalFormat("+352 12345"));
            Assert.Equal("+376123456", new NumberWizard("44", "20").InternationalFormat("+376 123 456"));
        }

        [Fact]
        public void TheCountryCodeIsTakenFromTheNumber()
        {
            // Both one-digit and two-digit country codes are recognized.
            Assert.Equal("31", NumberWizard.GetCountryCodeFromNumber("+31205550101"));
            Assert.Equal("32", NumberWizard.GetCountryCodeFromNumber("+3235550104"));
            Assert.Equal("1", NumberWizard.GetCountryCodeFromNumber("+14155551000"));
            Assert.Equal("44", NumberWizard.GetCountryCodeFromNumber("+442071234567"));
            Assert.Equal("1", NumberWizard.GetCountryCodeFromNumber("+12125551234"));
        }

        [Fact]
        public void TheUsersHomeLocationGivesTheCountryCode()
        {
            try
            {
                foreach (var _Case in new[] { new[] { "176", "31" }, new[] { "94", "49" }, new[] { "244", "1" }, new[] { null, "31" } })
                {
                    Environment.SetEnvironmentVariable("USER_GEOID", _Case[0]);
                    // Setting the variable to null removes it, so the last case checks the
                    // fallback to 31.
                    Assert.Equal(_Case[1], NumberWizardSupport.GetUserCountryCode());
                }
            }
            finally
            {
                // The variable is cleared even after a failed assert, so later tests in the same
                // process do not see it.
                Environment.SetEnvironmentVariable("USER_GEOID", null);
            }
        }
    }
}
