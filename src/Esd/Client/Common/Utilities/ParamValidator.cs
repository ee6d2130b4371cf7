using System;

namespace Intuit.Jalrato.Esd.Client.Common.Utilities
{
    /// <summary>
    /// Argument checks shared by the public and internal members.
    /// </summary>
    internal static class ParamValidator
    {
        /// <exception cref="ArgumentNullException">The value is null.</exception>
        internal static void CheckIsNotNull(object value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <exception cref="ArgumentNullException">The value is null.</exception>
        /// <exception cref="ArgumentException">The value is empty.</exception>
        internal static void CheckIsNotNullOrEmptyString(string value, string paramName)
        {
            CheckIsNotNull(value, paramName);
            if (value.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", paramName);
            }
        }
    }
}
