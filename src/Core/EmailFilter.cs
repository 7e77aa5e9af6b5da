using System;
using System.Collections.Generic;
using System.Globalization;

namespace AutoMate.Triggers.Email.Core
{
    /// <summary>
    /// One saved condition on a message. FieldName LastChecked compares DateReceived; any other
    /// FieldName names a key of the message.
    /// </summary>
    public class EmailFilter
    {
        /// <summary>
        /// The format in which EmailInstance writes the LastChecked value.
        /// </summary>
        public const string DATE_FORMAT = @"MM/dd/yyyy hh:mm:ss.fff tt";

        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public string Operator { get; set; }

        /// <summary>
        /// Greater and Less compare dates, Equals and Contains compare text ignoring case.
        /// </summary>
        public bool Matches(IDictionary<string, object> message)
        {
            object value;
            message.TryGetValue(FieldName == "LastChecked" ? "DateReceived" : FieldName, out value);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);

            switch (Operator)
            {
                case "Greater":
                    return value is DateTime && (DateTime)value > ParseDate();
                case "Less":
                    return value is DateTime && (DateTime)value < ParseDate();
                case "Equals":
                    return string.Equals(text, FieldValue, StringComparison.OrdinalIgnoreCase);
                case "Contains":
                    return text.IndexOf(FieldValue, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return false;
            }
        }

        private DateTime ParseDate()
        {
            return DateTime.ParseExact(FieldValue, DATE_FORMAT, CultureInfo.InvariantCulture);
        }
    }
}
