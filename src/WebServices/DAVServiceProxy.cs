using System;
using Microsoft.Web.Services3;

namespace GARRETRA.EC.Directory.WebServices
{
    /// <summary>
    /// SOAP client of the WIP DAV service.
    /// </summary>
    public class DAVServiceProxy : WebServicesClientProtocol
    {
        public bool folderExists(string path) { throw new NotImplementedException("issue 7: DAVServiceProxy.folderExists"); }
        public bool itemExists(string path) { throw new NotImplementedException("issue 7: DAVServiceProxy.itemExists"); }
        public void createItem(string path, byte[] contents) { throw new NotImplementedException("issue 7: DAVServiceProxy.createItem"); }
        public void updateItem(string path, byte[] contents) { throw new NotImplementedException("issue 7: DAVServiceProxy.updateItem"); }
        public byte[] getItem(string path) { throw new NotImplementedException("issue 7: DAVServiceProxy.getItem"); }
        public void renameFolder(string path, string newName) { throw new NotImplementedException("issue 7: DAVServiceProxy.renameFolder"); }
        public void renameItem(string path, string newName) { throw new NotImplementedException("issue 7: DAVServiceProxy.renameItem"); }
        public void deleteFolder(string path) { throw new NotImplementedException("issue 7: DAVServiceProxy.deleteFolder"); }
        public void deleteItem(string path) { throw new NotImplementedException("issue 7: DAVServiceProxy.deleteItem"); }
    }
}
