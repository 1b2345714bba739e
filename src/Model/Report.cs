/*
 * Adds nothing to OMBase beyond building a leaf node from XML and passing "Report" to the base
 * constructor.
 */
namespace GARRETRA.EC.Directory.Model
{
    public class Report : OMBase
    {
        internal Report(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "Report")
        {
        }
    }
}
