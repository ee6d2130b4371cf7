/*
 * Reports an application id that has no registration; for the id App1 the message reads: The
 * application 'App1' is not registered.
 */
using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
    /// <summary>
    /// The application is not registered.
    /// </summary>
    [Serializable()]
    public class ApplicationNotRegisteredException : BaseException
    {
        public ApplicationNotRegisteredException(string applicationId)
            : base("The application '" + applicationId + "' is not registered.")
        {
        }
    }
}
