using System;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Represents an Enterprise Guide project of a folder in the metadata.
    /// </summary>
    public class EGProject : ProjectBase
    {
        #region Constructor

        internal EGProject() : base("Project.EG") { }
        internal EGProject(string xmlStr, Base parent) : base(xmlStr, parent, "Project.EG") { m_XML = null; }

        #endregion

        /// <summary>
        /// Returns the ID of this project, or of the project with the given name in the parent folder
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal override string NameToID(string name)
        {
            // A stored ID wins; otherwise the ID is looked up by name among the parent folder's
            // projects, giving null when none is found.
            if (m_ID != null)
                return m_ID;

            OMFolder parentFolder = m_Parent as OMFolder;
            if (parentFolder.EGProjects.Contains(name))
                return ((ProjectBase)parentFolder.EGProjects[name]).ID;
            else
                return null;
        }
    }
}
