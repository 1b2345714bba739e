using System;
using System.Collections.Generic;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// Reads and writes the model's objects on the metadata server.
    /// </summary>
    public class MetadataManager
    {
        public MetadataManager(OMSProvider provider)
        {
            OMSProvider = provider;
        }

        public OMSProvider OMSProvider { get; private set; }

        public List<string> GetObjects(string typeName, string[] filter) { throw new NotImplementedException("issue 4: MetadataManager.GetObjects"); }
        public void PutObject(string typeName, string xml) { throw new NotImplementedException("issue 4: MetadataManager.PutObject"); }
        public void DeleteObject(string typeName, string[] ids) { throw new NotImplementedException("issue 4: MetadataManager.DeleteObject"); }
        public void ClearMetadata() { throw new NotImplementedException("issue 4: MetadataManager.ClearMetadata"); }
    }
}
