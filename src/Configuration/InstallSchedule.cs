using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// When automatic installs run: a time of day on some days of the week.
    /// </summary>
    internal class InstallSchedule
    {
        public InstallSchedule(DateTime timeOfDay, DaysOfWeek daysOfWeek)
        {
            TimeOfDay = timeOfDay;
            DaysOfWeek = daysOfWeek;
        }

        public DateTime TimeOfDay { get; private set; }

        public DaysOfWeek DaysOfWeek { get; private set; }
    }
}
