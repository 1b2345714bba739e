namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// A host's handler for copying datasets, handed to Broker.DatasetCopy.
    /// </summary>
    public interface IDatasetCopy
    {
    }
}
