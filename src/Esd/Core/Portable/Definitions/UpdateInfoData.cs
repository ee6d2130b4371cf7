namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// The update facts of a delivery package; each value is the name of a member of the
    /// library's enum of the same meaning.
    /// </summary>
    public class UpdateInfoData
    {
        /// <summary>
        /// An UpdateImportance name: "Critical", "Recommended" or "Optional".
        /// </summary>
        public string Importance { get; set; }

        /// <summary>
        /// An UpdateType name: "Normal" or "Emergency".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// An OptionalUpdateSelectionType name: "SelectedByDefault" or "NotSelectedByDefault".
        /// </summary>
        public string OptionalUpdateSelectionType { get; set; }
    }
}
