using System;

namespace Intuit.Jalrato.Esd.WinClient.Api.Exceptions
{
    /// <summary>
    /// Wraps an exception that is not a <see cref="BaseException"/>; the original is the inner
    /// exception.
    /// </summary>
    [Serializable()]
    public class GeneralException : BaseException
    {
        public GeneralException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
