using System;

namespace Intuit.Jalrato.Esd.WinClient.Api
{
    /// <summary>
    /// The reporter settings of an application: its problem and diagnostics reporters and the
    /// product they report for.
    /// </summary>
    [Serializable()]
    public class ReporterSettingsDescriptor
    {
        public ReporterSettingsDescriptor(ProblemReporterSettingsDescriptor problemReporterSettings,
            DiagnosticsReporterSettingsDescriptor diagnosticsReporterSettings, string productName, string version)
        {
            ProblemReporterSettings = problemReporterSettings;
            DiagnosticsReporterSettings = diagnosticsReporterSettings;
            ProductName = productName;
            Version = version;
        }

        public ProblemReporterSettingsDescriptor ProblemReporterSettings { get; private set; }

        public DiagnosticsReporterSettingsDescriptor DiagnosticsReporterSettings { get; private set; }

        public string ProductName { get; private set; }

        public string Version { get; private set; }
    }
}
