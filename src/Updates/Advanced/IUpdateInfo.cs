namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Marks what carries an update's facts (type, importance, optional selection).
    /// </summary>
    internal interface IUpdateInfo
    {
    }

    /// <summary>
    /// The kind of update.
    /// </summary>
    public enum UpdateType
    {
        Normal,
        Emergency
    }

    /// <summary>
    /// How important an update is.
    /// </summary>
    public enum UpdateImportance
    {
        Critical,
        Recommended,
        Optional
    }

    /// <summary>
    /// Whether an optional update is selected for install by default.
    /// </summary>
    public enum OptionalUpdateSelectionType
    {
        SelectedByDefault,
        NotSelectedByDefault
    }
}
