/*
 * Adds nothing to OMBase beyond building a leaf node from XML and passing "PromptGroup" to the
 * base constructor.
 */
namespace GARRETRA.EC.Directory.Model
{
    public class PromptGroup : OMBase
    {
        internal PromptGroup(string xmlStr, Base parent)
            : base(xmlStr, parent, eNodeType.Leaf, "PromptGroup")
        {
        }
    }
}
