/*
 * Carries out sbip-addressed content operations through a remote DAV web service proxy, not
 * through local paths or direct WebDAV URLs. The constructor calls Init, which gets the secured
 * service address from the broker's OMS provider. Init then attaches a WSE policy built from the
 * authentication manager's security assertion and sets up certificates. Every other member passes
 * sbips to the proxy unchanged. Content moves as whole byte arrays: uploads read the local file
 * into memory and then create or update the remote item, and downloads write the returned bytes to
 * disk. Listing folder contents always throws NotImplementedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web.Services.Protocols;
using log4net;
using Microsoft.Web.Services3.Design;
using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Directory.WebServices;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.WebDAV;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This is the Content Service used when content is uploaded to WIP. Since WIP does not share a file system with the
    /// WebDav service, this service uses the WebDav APIs to read and write content.
    /// </summary>
    [CompassLoggerAttribute]
    public class WIPContentService : IContentService, IDisposable
    {
        #region Private Data Members
        /// <summary>
        /// Created by Init and used by every operation. It is null only if Init failed, and in that
        /// case the constructor has already thrown.
        /// </summary>
        private DAVServiceProxy m_WIPDAVService;
        private Broker m_Broker;
        /// <summary>
        /// Set on the first Dispose call, so any later call does nothing.
        /// </summary>
        private bool m_fDisposed;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates an instance of the WIP Content Service.
        /// </summary>
        /// <param name="broker"></param>
        public WIPContentService(Broker broker)
        {
            if(broker == null)
            {
                throw new ArgumentNullException("broker");
            }

            s_Logger.Info("Creating WIPContentService");
            m_Broker = broker;
            Init();
        }
        #endregion

        #region Destructor

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization. It
        /// passes false, so the managed proxy is left alone.
        /// </summary>
        ~WIPContentService()
        {
            Dispose(false);
        }

        #endregion

        #region IDispose implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// disposing is true only when called from Dispose(). The proxy is a managed object, so it
        /// is disposed only on that path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            s_Logger.InfoFormat("Disposing of WIPContentService. disposing = {0}", disposing ? "true" : "false");

            if (!m_fDisposed)
            {
                m_fDisposed = true;

                if (disposing)
                {
                    if (null != m_WIPDAVService)
                    {
                        m_WIPDAVService.Dispose();
                    }
                }
            }
        }

        #endregion

        #region Public Members

        public void RenameFolder(string sbip, string newName)
        {
            s_Logger.DebugFormat("RenameFolder( \"{0}\", \"{1}\" )", sbip, newName);

            // The service is asked whether the folder exists first, and a missing folder is only
            // logged.
            if (m_WIPDAVService.folderExists(sbip))
            {
                s_Logger.DebugFormat("Attempting to rename DAV folder: sbip = \"{0}\", new name = \"{1}\"",
                    sbip, newName);
                m_WIPDAVService.renameFolder(sbip, newName);
                s_Logger.InfoFormat("Renamed DAV folder: sbip = \"{0}\", new name = \"{1}\"",
                                   sbip, newName);
            }
            else
            {
                s_Logger.DebugFormat("SBIP \"{0}\" did not exist.", sbip);
            }
        }
        public void RenameItem(string sbip, string newName)
        {
            s_Logger.DebugFormat("RenameItem( \"{0}\", \"{1}\" )", sbip, newName);

            if (m_WIPDAVService.itemExists(sbip))
            {
                s_Logger.DebugFormat("Attempting to rename DAV item: sbip = \"{0}\", new name = \"{1}\"",
                    sbip, newName);
                m_WIPDAVService.renameItem(sbip, newName);
                s_Logger.InfoFormat("Renamed DAV item: sbip = \"{0}\", new name = \"{1}\"", 
                    sbip, newName);
            }
            else
            {
                s_Logger.DebugFormat("SBIP \"{0}\" did not exist.", sbip);
            }
        }
        public void DeleteFolder(string sbip)
        {
            s_Logger.DebugFormat("DeleteFolder( \"{0}\" )", sbip);

            if (m_WIPDAVService.folderExists(sbip))
            {
                s_Logger.DebugFormat("Attempting to delete DAV folder: sbip = \"{0}\"", sbip);
                m_WIPDAVService.deleteFolder(sbip);
                s_Logger.InfoFormat("Deleted DAV folder: sbip = \"{0}\"", sbip);
            }
            else
            {
                s_Logger.DebugFormat("SBIP \"{0}\" did not exist.", sbip);
            }
        }
        public void DeleteItem(string sbip)
        {
            s_Logger.DebugFormat("DeleteItem( \"{0}\" )", sbip);

            if (m_WIPDAVService.itemExists(sbip))
            {
                s_Logger.DebugFormat("Attempting to delete DAV item: sbip = \"{0}\"", sbip);
                m_WIPDAVService.deleteItem(sbip);
                s_Logger.InfoFormat("Deleted DAV item: sbip = \"{0}\"", sbip);
            }
            else
            {
                s_Logger.DebugFormat("SBIP \"{0}\" did not exist.", sbip);
            }
        }
        public void CreateOrUpdateItem(string sbip, string contentPath)
        {
            s_Logger.DebugFormat("CreateOrUpdateItem(\"{0}\", \"{1}\")", sbip, contentPath);

            // The local file must exist; if it does not, an ArgumentException naming contentPath
            // is thrown before the service is called.
            if (!System.IO.File.Exists(contentPath))
            {
                throw new ArgumentException(String.Format("Content does not exist at {0}",
                    contentPath), "contentPath");
            }

            s_Logger.DebugFormat("Reading content file at: {0}", contentPath);
            // The whole file is held in memory and sent as one byte array.
            var contents = System.IO.File.ReadAllBytes(contentPath);

            // Whether the item already exists decides between createItem and updateItem.
            if (!m_WIPDAVService.itemExists(sbip))
            {
                s_Logger.DebugFormat("DAV Item does not exist at {0}. Attempt to create new item.", sbip);
                m_WIPDAVService.createItem(sbip, contents);
            }
            else
            {
                s_Logger.DebugFormat("DAV Item exists at {0}. Attempt to update item.", sbip);
                m_WIPDAVService.updateItem(sbip, contents);
            }

            s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "\"{0}\" bytes written to DAV", contents.Length));
        }
        public void DownloadItemToPath(string sbip, string destPath)
        {
            s_Logger.DebugFormat("DownloadItemToPath( \"{0}\", \"{1}\" )", sbip, destPath);

            // getItem returns the full content, and WriteAllBytes creates destPath or overwrites
            // it.
            var contents = m_WIPDAVService.getItem(sbip);
            System.IO.File.WriteAllBytes(destPath, contents);
            s_Logger.InfoFormat("\"{0}\" bytes retrieved from DAV to \"{1}\"", contents.Length, destPath);
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> FolderContents(string sbip, eContentType typesToInclude)
        {
            // Always throws, so folder listings are not available through this service.
            throw new NotImplementedException("WIP Does not allow getting folder contents.");
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Wrapper function which initializes the DAV Service proxy object.
        /// </summary>
        private void Init()
        {
            // Returns at once if the proxy already exists, which leaves the configured proxy in
            // place.
            if (m_WIPDAVService != null)
            {
                // Already configured.
                return;
            }

            s_Logger.Info("WIP DAV service initialization");

            var omsProvider = m_Broker.MetadataManager.OMSProvider;
            if (omsProvider == null)
            {
                // Without an OMS provider there is no service address, so construction fails with
                // NoProvider.
                throw new MetadataException(eErrorCode.NoProvider, "No OMSProvider is available");
            }

            try
            {
                m_WIPDAVService = new DAVServiceProxy();
                // The address is the provider's secured URI for "DAVService", resolved with the
                // authentication manager.
                m_WIPDAVService.Url = omsProvider.GetSecuredServiceURI("DAVService", m_Broker.AuthenticationManager).ToString();
                var policy = new Policy();
                // The authentication manager's security assertion is added to a WSE policy, which
                // is then applied to the proxy.
                policy.Assertions.Add(m_Broker.AuthenticationManager.GetSecurityAssertion());
                m_WIPDAVService.SetPolicy(policy);
             }
            catch (Exception ex)
            {
                s_Logger.Error("Error initializing the DAV service.", ex);
                // On any failure the half-built proxy is dropped, and the original exception is
                // rethrown with its stack trace intact.
                m_WIPDAVService = null;
                throw;
            }
            // SetupCertificates is given the proxy and a callback that makes a real itemExists
            // request for a test sbip.
            EC.GARRETRAWebExtensions.X509CertificateHelper.SetupCertificates(m_WIPDAVService, () => m_WIPDAVService.itemExists("/dummyTestItem"));
            s_Logger.Info("WIP DAV service successfully initialized");
        }
        #endregion

        private static readonly ILog s_Logger =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
