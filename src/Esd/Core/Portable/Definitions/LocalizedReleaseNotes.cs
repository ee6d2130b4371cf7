namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// The release-note files of a delivery package for one locale.
    /// </summary>
    public class LocalizedReleaseNotes
    {
        /// <summary>
        /// The locale, e.g. "en-US".
        /// </summary>
        public string Locale { get; set; }

        /// <summary>
        /// The file list: one line per file, "&lt;Url&gt; &lt;Size&gt; &lt;Sha256&gt;", newline-separated
        /// (the same meaning as <see cref="ContentFileData"/>).
        /// </summary>
        public string FileContent { get; set; }

        /// <summary>
        /// The file name (last URL segment) of the main release-notes file.
        /// </summary>
        public string MainFile { get; set; }
    }
}
