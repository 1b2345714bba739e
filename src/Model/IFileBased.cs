namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Marks the model objects that stand for a server's files and folders.
    /// </summary>
    public interface IFileBased
    {
    }
}
