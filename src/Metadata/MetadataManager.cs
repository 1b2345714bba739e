using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// Reads and writes the model's objects on the metadata server. What it reads is kept until
    /// ClearMetadata, which a refresh and each write call, so the server is read again.
    /// </summary>
    public class MetadataManager
    {
        private readonly Dictionary<string, List<string>> m_Cache = new Dictionary<string, List<string>>();

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MetadataManager(OMSProvider provider)
        {
            OMSProvider = provider;
        }

        public OMSProvider OMSProvider { get; private set; }

        /// <summary>
        /// The objects of a type under the parent the filter names (parent class, parent name, the
        /// collection's item data, the parent's path), as the XML each model class reads: the servers
        /// and the top folders under the root, a server's libraries by the server's name, the groups
        /// with access to an object by its ID, the actions of the software component the item data
        /// names, and anything else by the ID of its folder.
        /// </summary>
        public List<string> GetObjects(string typeName, string[] filter)
        {
            string key = string.Join("|", new[] { typeName }.Concat(filter));
            lock (m_Cache)
            {
                List<string> cached;
                if (m_Cache.TryGetValue(key, out cached))
                    return new List<string>(cached);
            }

            SASOMI.MetadataConnection session = OMSProvider.Session;
            IEnumerable<string> objects;
            if (typeName == "Server")
                objects = session.GetObjects(typeName, null, null);
            else if (typeName == "Library")
                objects = session.GetObjects(typeName, "Server", filter[1]);
            else if (typeName == "Action")
                objects = session.GetObjects(typeName, "SoftwareComponent", filter[2]);
            else if (typeName == "Group")
                objects = session.GetObjects(typeName, null, null).Select(XElement.Parse)
                    .Select(g => new { Group = g, Access = g.Elements("Access").FirstOrDefault(a => (string)a.Attribute("Object") == filter[2]) })
                    .Where(g => g.Access != null)
                    .Select(g => new XElement("Group", g.Group.Elements().Where(e => e.Name != "Access"), new XElement("Access", g.Access.Value)).ToString());
            else if (filter[0] == "Root")
                // Top folders carry their path, which children build theirs on.
                objects = session.GetObjects(typeName, "ParentID", null).Select(XElement.Parse)
                    .Select(f => { f.SetElementValue("RootPath", "/" + (string)f.Element("Name")); return f.ToString(); });
            else
                objects = session.GetObjects(typeName, "ParentID", filter[2]);

            List<string> result = objects.ToList();
            s_Logger.DebugFormat("GetObjects({0}): {1} objects", key, result.Count);
            lock (m_Cache)
                m_Cache[key] = result;
            return new List<string>(result);
        }

        /// <summary>
        /// Stores what a model object's ToXML writes: one with a known ID is updated, any other is
        /// added with a new ID; an access list sets the listed groups' access to the object, and a
        /// group's Access element its access to the object it names. Returns the object's ID; what
        /// was read before is dropped.
        /// </summary>
        public string PutObject(string typeName, string xml)
        {
            XElement obj = XDocument.Parse(xml).Root;
            XElement accessList = obj.Element("AccessList");
            if (accessList != null)
                accessList.Remove();
            XElement access = obj.Element("Access");
            if (access != null)
                access.Remove();
            string id = OMSProvider.Session.PutObject(typeName, obj.ToString());
            if (accessList != null)
                foreach (XElement identity in accessList.Elements())
                    OMSProvider.Session.SetAccess((string)identity.Attribute("ID"), id, (string)identity.Attribute("Access"));
            if (access != null)
                OMSProvider.Session.SetAccess(id, (string)access.Attribute("Object"), access.Value);
            s_Logger.DebugFormat("PutObject({0}): {1}", typeName, id);
            ClearMetadata();
            return id;
        }

        public void DeleteObject(string typeName, string[] ids)
        {
            foreach (string id in ids)
            {
                if (!OMSProvider.Session.DeleteObject(typeName, id))
                    throw new MetadataException(eErrorCode.MetadataMissing,
                        string.Format(CultureInfo.InvariantCulture, "No {0} with ID {1} in metadata", typeName, id));
            }
            ClearMetadata();
        }

        public void ClearMetadata()
        {
            lock (m_Cache)
                m_Cache.Clear();
        }
    }
}
