/*
 * Decides whether one message dictionary passes one condition. Matching keeps a message only when
 * every filter returns true. An operator other than the four handled ones never matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AutoMate.Triggers.Email.Runtime.Instances;

namespace AutoMate.Triggers.Email.Core
{
    /// <summary>
    /// LastChecked compares DateReceived, in EmailInstance's DATE_FORMAT; Greater and Less compare dates,
    /// Equals and Contains text, ignoring case.
    /// </summary>
    public class EmailFilter
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public string Operator { get; set; }

        public bool Matches(IDictionary<string, object> message)
        {
            object value;
            // A missing key leaves value null, and Convert.ToString(null) gives an empty string.
            // Equals then matches only an empty FieldValue, and Contains with an empty FieldValue
            // matches everything.
            message.TryGetValue(FieldName == "LastChecked" ? "DateReceived" : FieldName, out value);
            var text = Convert.ToString(value);
            switch (Operator)
            {
                case "Greater":
                    // FieldValue is parsed on each call, and a text that does not fit DATE_FORMAT
                    // throws FormatException. That happens only when the field holds a DateTime,
                    // because && stops before ParseDate otherwise.
                    return value is DateTime && (DateTime)value > ParseDate();
                case "Less":
                    return value is DateTime && (DateTime)value < ParseDate();
                case "Equals":
                    return string.Equals(text, FieldValue, StringComparison.OrdinalIgnoreCase);
                case "Contains":
                    // A null FieldValue makes IndexOf throw ArgumentNullException.
                    return text.IndexOf(FieldValue, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    // The switch is case-sensitive, so "contains" or a null Operator lands here.
                    return false;
            }
        }

        private DateTime ParseDate() => DateTime.ParseExact(FieldValue, EmailInstance.DATE_FORMAT, CultureInfo.InvariantCulture);
    }
}
