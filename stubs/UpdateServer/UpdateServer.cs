// Stand-in for the update servers (message server, content downloads, diagnostic upload,
// shared downloads): a small HTTP server whose every answer is computed from a publication
// folder and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;

namespace Intuit.Jalrato.Esd.Stubs.UpdateServer
{
    /// <summary>
    /// Serves, on http://127.0.0.1:&lt;port&gt;/:
    /// GET /messages?channel=&lt;id&gt;&amp;phases=Live,Test&amp;after=&lt;n&gt;,
    /// GET /content/&lt;path&gt;, POST /diagnostics?application=&lt;id&gt; and
    /// GET /shared?channels=&lt;id&gt;,&lt;id&gt;&amp;have=&lt;uniqueId&gt;,&lt;uniqueId&gt;.
    /// The publication folder holds one folder per package: package.xml (a DeliveryPackageData
    /// without ContentFiles, ContentSizeInBytes and FileContent), the content files beside it, and
    /// release notes and licence texts under N/&lt;locale&gt;/ and E/&lt;locale&gt;/.
    /// </summary>
    internal static class Program
    {
        private const string PackageFileName = "package.xml";
        private static string mPublication;
        private static string mUploads;
        private static int mUploadCount;

        /// <summary>
        /// Arguments: &lt;port&gt; &lt;publication folder&gt; [&lt;uploads folder&gt;].
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <publication folder> [<uploads folder>]");
                return 2;
            }
            mPublication = Path.GetFullPath(args[1]);
            mUploads = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "UpdateServerUploads"));
            Directory.CreateDirectory(mUploads);

            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + " (publication " + mPublication + ", uploads " + mUploads + ")");
            while (true)
                ThreadPool.QueueUserWorkItem(Handle, listener.GetContext());
        }

        private static void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerResponse response = context.Response;
            try
            {
                try
                {
                    Answer(context.Request, response);
                }
                catch (Exception ex) when (false == (ex is HttpListenerException))
                {
                    Console.Error.WriteLine(ex);
                    response.StatusCode = 500;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + response.StatusCode);
                response.Close();
            }
            catch (Exception ex)
            {
                // The client went away or the headers had already been sent.
                Console.Error.WriteLine(ex.Message);
                response.Abort();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/messages")
            {
                string[] phases = Split(request.QueryString["phases"]);
                int after = int.Parse(request.QueryString["after"] ?? "-1", CultureInfo.InvariantCulture);
                WriteXml(response, LoadPackages().Where(p => p.ChannelId == request.QueryString["channel"]
                    && (phases.Length == 0 || phases.Contains(p.PublishingPhase)) && p.Sequence > after));
            }
            else if (request.HttpMethod == "GET" && path == "/shared")
            {
                string[] channels = Split(request.QueryString["channels"]);
                string[] have = Split(request.QueryString["have"]);
                // The publication is read on each request, so the last check is now.
                response.AddHeader("X-Last-Server-Check", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                WriteXml(response, LoadPackages().Where(p => channels.Contains(p.ChannelId) && false == have.Contains(p.GetUniqueId())));
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/content/", StringComparison.Ordinal))
            {
                SendFile(response, Path.GetFullPath(Path.Combine(mPublication, Uri.UnescapeDataString(path.Substring(9)))));
            }
            else if (request.HttpMethod == "POST" && path == "/diagnostics")
            {
                string application = Regex.Replace(request.QueryString["application"] ?? "", "[^A-Za-z0-9{}-]", "_");
                string name = string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMddHHmmssfff}_{2}.bin",
                    application, DateTime.UtcNow, Interlocked.Increment(ref mUploadCount));
                using (FileStream file = File.Create(Path.Combine(mUploads, name)))
                    request.InputStream.CopyTo(file);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static string[] Split(string list)
        {
            return (list ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reads every package of the publication, fills its computed parts, orders by Sequence.
        /// </summary>
        private static DeliveryPackageData[] LoadPackages()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(DeliveryPackageData));
            return Directory.GetDirectories(mPublication)
                .Where(folder => File.Exists(Path.Combine(folder, PackageFileName)))
                .Select(folder =>
                {
                    DeliveryPackageData package;
                    using (FileStream stream = File.OpenRead(Path.Combine(folder, PackageFileName)))
                        package = (DeliveryPackageData)serializer.Deserialize(stream);
                    string url = "content/" + Path.GetFileName(folder) + "/";
                    package.ContentFiles = Describe(folder, url, PackageFileName);
                    package.ContentSizeInBytes = package.ContentFiles.Sum(f => f.Size);
                    package.MicrosoftPatches = package.MicrosoftPatches ?? new MicrosoftPatchData[0];
                    InstallerInfoData info = package.InstallerInfo;
                    info.ReleaseNotes = info.ReleaseNotes ?? new LocalizedReleaseNotes[0];
                    info.EndUserLicenseAgreement = info.EndUserLicenseAgreement ?? new LocalizedEndUserLicenseAgreement[0];
                    foreach (LocalizedReleaseNotes notes in info.ReleaseNotes)
                        notes.FileContent = FileList(folder, url, "N/" + notes.Locale);
                    foreach (LocalizedEndUserLicenseAgreement eula in info.EndUserLicenseAgreement)
                        eula.FileContent = FileList(folder, url, "E/" + eula.Locale);
                    return package;
                })
                .OrderBy(p => p.Sequence)
                .ToArray();
        }

        /// <summary>
        /// Describes the files of a folder (URL, size, SHA-256), in name order.
        /// </summary>
        private static ContentFileData[] Describe(string folder, string url, string excluded)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Directory.GetFiles(folder)
                    .Where(f => Path.GetFileName(f) != excluded)
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => new ContentFileData
                    {
                        Url = url + Path.GetFileName(f),
                        Size = new FileInfo(f).Length,
                        Sha256 = string.Concat(sha.ComputeHash(File.ReadAllBytes(f)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))),
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// The FileContent of a release-note or licence folder: one "Url Size Sha256" line per file.
        /// </summary>
        private static string FileList(string folder, string url, string subfolder)
        {
            string directory = Path.Combine(folder, subfolder);
            if (false == Directory.Exists(directory))
                return "";
            return string.Join("\n", Describe(directory, url + subfolder + "/", null)
                .Select(f => f.Url + " " + f.Size.ToString(CultureInfo.InvariantCulture) + " " + f.Sha256));
        }

        private static void WriteXml(HttpListenerResponse response, IEnumerable<DeliveryPackageData> packages)
        {
            MemoryStream body = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                new XmlSerializer(typeof(DeliveryPackageData[])).Serialize(writer, packages.ToArray());
            response.ContentType = "application/xml; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body.GetBuffer(), 0, (int)body.Length);
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            if (false == file.StartsWith(mPublication + Path.DirectorySeparatorChar, StringComparison.Ordinal) || false == File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentType = "application/octet-stream";
            using (FileStream stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
        }
    }
}
