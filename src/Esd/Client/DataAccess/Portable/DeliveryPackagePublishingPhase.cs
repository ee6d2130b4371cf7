namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The publishing phases of a package; each name has a "&lt;name&gt;Phase" column in DeliveryTarget.
    /// </summary>
    internal enum DeliveryPackagePublishingPhase
    {
        Author,
        Live,
        Test,
        Verified
    }
}
