namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Adds nothing beyond OMBase with the "StMReport" type.
    /// </summary>
    public class StMReport : OMBase
    {
        internal StMReport(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "StMReport")
        {
        }
    }
}
