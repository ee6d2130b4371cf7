using System;
using System.Globalization;

namespace Intuit.Jalrato.Esd.Client.DataAccess.Specific.Utilities
{
    /// <summary>
    /// Formats values as MariaDB SQL literals. Dates are stored in UTC; every read converts them
    /// back with ToLocalTime.
    /// </summary>
    internal static class SqlFormatter
    {
        private const string NULL = "NULL";

        /// <summary>
        /// A quoted string with ' and \ escaped, or NULL for null.
        /// </summary>
        internal static string FormatString(string value)
        {
            if (value == null)
            {
                return NULL;
            }

            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Like <see cref="FormatString"/>, but null becomes the empty string.
        /// </summary>
        internal static string FormatNonNullableString(string value)
        {
            return FormatString(value ?? "");
        }

        internal static string FormatBoolean(bool value)
        {
            return value ? "1" : "0";
        }

        internal static string FormatDateTime(DateTime value)
        {
            return "'" + value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        internal static string FormatNullableDateTime(DateTime? value)
        {
            return value.HasValue ? FormatDateTime(value.Value) : NULL;
        }

        internal static string FormatNullableInt(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : NULL;
        }

        internal static string FormatUri(Uri value)
        {
            return FormatString(value == null ? null : value.OriginalString);
        }
    }
}
