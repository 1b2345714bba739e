using GARRETRA.EC.Utilities.RMP;

namespace GARRETRA.EC.Directory.TransferObjects
{
    [Remotable()]
    public class Base
    {
        /// <summary>
        /// Default parameterless constructor needed for RMP serialization.
        /// </summary>
        internal Base()
        {
        }

        /// <summary>
        /// Internal-only constructor.
        /// </summary>
        /// <param name="modelItem"></param>
        internal Base(Model.Base modelItem)
        {
            // Only the name, display name and description are copied; the transfer object keeps no
            // reference back to the model item.
            Name = modelItem.Name;
            DisplayName = modelItem.DisplayName;
            Description = modelItem.Description;
        }

        /// <summary>
        /// Gets the name of the object.
        /// </summary>
        [Callable()]
        public string Name
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the display name of the object.
        /// </summary>
        [Callable()]
        public string DisplayName
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets the description of the object.
        /// </summary>
        [Callable()]
        public string Description
        {
            get;
            internal set;
        }
    }

    /// <summary>
    /// Adds nothing to Base; it exists so clients receive a typed dataset.
    /// </summary>
    [Remotable()]
    public class Dataset : Base
    {
        /// <summary>
        /// Default parameterless constructor needed for RMP serialization.
        /// </summary>
        internal Dataset()
        {
        }

        /// <summary>
        /// Internal-only constructor.
        /// </summary>
        /// <param name="dataset"></param>
        internal Dataset(Model.Dataset dataset)
            : base(dataset)
        {
        }
    }
}
