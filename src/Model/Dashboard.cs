namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Adds nothing beyond OMBase with the "Dashboard" type.
    /// </summary>
    public class Dashboard : OMBase
    {
        internal Dashboard(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "Dashboard")
        {
        }
    }
}
