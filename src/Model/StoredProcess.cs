namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Adds nothing beyond OMBase with the "StoredProcess" type.
    /// </summary>
    public class StoredProcess : OMBase
    {
        internal StoredProcess(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "StoredProcess")
        {
        }
    }
}
