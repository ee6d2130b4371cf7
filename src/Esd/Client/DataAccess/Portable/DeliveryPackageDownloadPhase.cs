namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// How far the content of a stored package has been downloaded.
    /// </summary>
    internal enum DeliveryPackageDownloadPhase
    {
        NotDownloaded,
        DownloadCompleted
    }
}
