namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// The base of the delivery target accessors: the store directory and its persistence helper.
    /// </summary>
    internal abstract class DeliveryTargetBaseDataAccessor
    {
        protected string mDirectory;
        protected PersistenceHelper mPersistenceHelper;

        protected DeliveryTargetBaseDataAccessor(string directory)
        {
            mDirectory = directory;
            mPersistenceHelper = new PersistenceHelper(directory);
        }
    }
}
