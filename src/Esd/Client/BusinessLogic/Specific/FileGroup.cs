using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;

namespace Intuit.Jalrato.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Files to download into one local directory, each under its URL's last segment.
    /// </summary>
    internal class FileGroup
    {
        /// <summary>
        /// Creates the group of a file list: one "&lt;Url&gt; &lt;Size&gt; &lt;Sha256&gt;" line per file.
        /// </summary>
        internal FileGroup(string localDirectory, string fileContent)
            : this(localDirectory, (fileContent ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(parts => new ContentFileData { Url = parts[0], Size = long.Parse(parts[1], CultureInfo.InvariantCulture), Sha256 = parts[2] })
                .ToArray())
        {
        }

        internal FileGroup(string localDirectory, ContentFileData[] files)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(localDirectory, "localDirectory");
            ParamValidator.CheckIsNotNull(files, "files");

            LocalDirectory = localDirectory;
            Files = files;
        }

        internal string LocalDirectory { get; }

        internal ContentFileData[] Files { get; }

        /// <summary>
        /// Gets where one of the group's files is downloaded to.
        /// </summary>
        internal string GetLocalPath(ContentFileData file)
        {
            return Path.Combine(LocalDirectory, file.Url.Substring(file.Url.LastIndexOf('/') + 1));
        }
    }
}
