/*
 * Describes a registration activity by recording the machine's operating system, locale,
 * processor, memory, disk, network, screen and experience-index details. Setters are internal, so
 * only this assembly fills these values.
 */
using Intuit.Jalrato.Esd.Core.Portable;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
	public class RegistrationActivity : ActivityBase
	{
		public string OSEdition { get; internal set; }
		public string OSArchitecture { get; internal set; }
		public string Locale { get; internal set; }
		public string ProcessorType { get; internal set; }
        public int ProcessorCount { get; internal set; }
        public long PhysicalRamInMB { get; internal set; }
        public long DiskSpaceInGB { get; internal set; }
        public long NetworkSpeedInBytesPerSecond { get; internal set; }
		public string ScreenResolution { get; internal set; }
        /// <summary>
        /// This value is nullable, so a missing index is null rather than a zero score.
        /// </summary>
        public float? WindowsExperienceIndex { get; internal set; }
	}
}
