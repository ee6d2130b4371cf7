namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// One content file of a delivery package, as the message server publishes it.
    /// </summary>
    public class ContentFileData
    {
        /// <summary>
        /// The file's URL relative to the message server's base URI, e.g. "content/Patch1/Patch1.msp".
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The file's size in bytes.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// The SHA-256 hash of the file, in lowercase hexadecimal.
        /// </summary>
        public string Sha256 { get; set; }
    }
}
