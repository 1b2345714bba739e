using GARRETRA.EC.Utilities.RMP;

namespace GARRETRA.EC.Directory.TransferObjects
{
    /// <summary>
    /// Adds nothing to Base; it exists so clients receive a typed library.
    /// </summary>
    [Remotable()]
    public class Library : Base
    {
        /// <summary>
        /// Default parameterless constructor needed for RMP serialization.
        /// </summary>
        internal Library()
        {
        }

        /// <summary>
        /// Internal-only constructor.
        /// </summary>
        /// <param name="library"></param>
        internal Library(Model.Library library)
            : base(library)
        {
        }
    }
}
