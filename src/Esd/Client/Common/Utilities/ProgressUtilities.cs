namespace Intuit.Jalrato.Esd.Client.Common.Utilities
{
    /// <summary>
    /// Progress calculations.
    /// </summary>
    internal static class ProgressUtilities
    {
        /// <summary>
        /// Gets what percentage a value is of a total, truncated (300 of 1000 is 30, 1 of 3 is 33);
        /// 0 when the total is not positive.
        /// </summary>
        internal static int CalculatePercentage(long value, long total)
        {
            if (total <= 0)
                return 0;

            return (int)(value * 100 / total);
        }
    }
}
