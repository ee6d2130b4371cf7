using System.Security.Principal;

namespace Intuit.Jalrato.Esd.Core.Specific.Utilities
{
    /// <summary>
    /// Windows account helpers.
    /// </summary>
    internal static class WindowsUtilities
    {
        /// <summary>
        /// Tells whether the current user is an administrator.
        /// </summary>
        public static bool IsCurrentUserRunningAsAnAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
