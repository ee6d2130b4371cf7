namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// An activity on one update: its download or its install.
    /// </summary>
    public class UpdateActivity : ActivityBase
    {
        public UpdatePackage UpdatePackage { get; internal set; }
    }
}
