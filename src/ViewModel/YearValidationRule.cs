/*
 * Rejects any input that is not a four-digit year from 2010 through 2099, with a range message for
 * 2000 to 2009 and a format message for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Validate the entered ADO year (4-digit) is 2010 or greater
    /// </summary>
    public class YearValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var inputValue = value as string;

            // Make sure is 4-digit number
            if ((!String.IsNullOrEmpty(inputValue)) && (Regex.IsMatch(inputValue, "^20\\d{2}$")))
            {
                int intYear;
                // Make sure is valid integer
                if (Int32.TryParse(value as string, out intYear))
                {
                    // Make sure after 2010
                    if (intYear >= 2010)
                    {
                        return ValidationResult.ValidResult;
                    }
                    else
                    {
                        return new ValidationResult(false, " * Please enter a valid year after 2010.");
                    }
                }
                else
                {
                    return new ValidationResult(false, " * Please enter a valid ADO Server version, e.g. 2020");
                }
            }
            else return new ValidationResult(false, " * Please enter a valid ADO Server version, e.g. 2020"); 
        }
    }
}
