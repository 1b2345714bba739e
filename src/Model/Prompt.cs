/*
 * Adds nothing to OMBase beyond building a leaf node from XML and passing "Prompt" to the base
 * constructor.
 */
namespace GARRETRA.EC.Directory.Model
{
    public class Prompt : OMBase
    {
        internal Prompt(string xmlStr, Base parent)
            : base(xmlStr, parent, eNodeType.Leaf, "Prompt")
        {
        }
    }
}
