using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// Turns an install provider's restart need into the restart type that the host sees.
    /// </summary>
    internal static class RestartTypeConverter
    {
        /// <summary>
        /// NotRequired gives None, PossiblyRequired (files were in use) ApplicationRestart and
        /// RequiredDefinitely ComputerRestart.
        /// </summary>
        internal static RestartType FromRestartTypeInternal(RestartTypeInternal restartType)
        {
            switch (restartType)
            {
                case RestartTypeInternal.PossiblyRequired:
                    return RestartType.ApplicationRestart;
                case RestartTypeInternal.RequiredDefinitely:
                    return RestartType.ComputerRestart;
                default:
                    return RestartType.None;
            }
        }
    }
}
