/*
 * Holds two report destinations that are set once in the constructor, and the private setters keep
 * them fixed afterwards. The Serializable attribute lets instances be serialized.
 */
using System;

namespace Intuit.Jalrato.Esd.WinClient.Api
{
    /// <summary>
    /// Where problem reports of an application go.
    /// </summary>
    [Serializable()]
    public class ProblemReporterSettingsDescriptor
    {
        public ProblemReporterSettingsDescriptor(string destination, string alternateDestination)
        {
            Destination = destination;
            AlternateDestination = alternateDestination;
        }

        public string Destination { get; private set; }

        public string AlternateDestination { get; private set; }
    }
}
