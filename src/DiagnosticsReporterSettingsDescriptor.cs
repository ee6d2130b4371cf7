using System;

namespace Intuit.Jalrato.Esd.WinClient.Api
{
    /// <summary>
    /// Where the diagnostic data of an application go.
    /// </summary>
    [Serializable()]
    public class DiagnosticsReporterSettingsDescriptor
    {
        public DiagnosticsReporterSettingsDescriptor(string destination, string alternateDestination)
        {
            Destination = destination;
            AlternateDestination = alternateDestination;
        }

        public string Destination { get; private set; }

        public string AlternateDestination { get; private set; }
    }
}
