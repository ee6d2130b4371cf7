using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
    /// <summary>
    /// The component is not registered with the application.
    /// </summary>
    [Serializable()]
    public class ComponentNotRegisteredException : BaseException
    {
        public ComponentNotRegisteredException(string applicationId, string componentId)
            : base("The component '" + componentId + "' of application '" + applicationId + "' is not registered.")
        {
        }
    }
}
