namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Adds nothing beyond OMBase with the "Indicator" type.
    /// </summary>
    public class Indicator : OMBase
    {
        internal Indicator(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "Indicator")
        {
        }
    }
}
