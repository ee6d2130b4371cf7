using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
    /// <summary>
    /// The base of every exception that the public members throw; any other exception reaches a
    /// caller wrapped in a <see cref="GeneralException"/>.
    /// </summary>
    [Serializable()]
    public class BaseException : Exception
    {
        public BaseException(string message)
            : base(message)
        {
        }

        public BaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
