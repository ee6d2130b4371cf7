namespace Intuit.Jalrato.Esd.Core.Specific.Net
{
    /// <summary>
    /// Thrown when a response's Content-Type is not the one the request expects.
    /// </summary>
    internal class UnexpectedContentException : HttpException
    {
        /// <summary>
        /// Creates the exception with a message.
        /// </summary>
        public UnexpectedContentException(string message)
            : base(message)
        {
        }
    }
}
