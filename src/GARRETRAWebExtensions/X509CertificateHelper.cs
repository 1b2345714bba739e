using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using log4net;

namespace GARRETRA.EC.GARRETRAWebExtensions
{
    public static class X509CertificateHelper
    {
        /// <summary>
        /// Readies a web service proxy for its URL, then makes the probe call so that a service
        /// that cannot be reached fails here. An https URL gets TLS 1.2 allowed and the current
        /// user's personal certificates that are valid now, for a server that asks the client for
        /// one; a plain http URL needs nothing.
        /// </summary>
        public static void SetupCertificates(SoapHttpClientProtocol proxy, Func<bool> probe)
        {
            if (new Uri(proxy.Url).Scheme == Uri.UriSchemeHttps)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false))
                    {
                        if (certificate.HasPrivateKey)
                            proxy.ClientCertificates.Add(certificate);
                    }
                }
                finally
                {
                    store.Close();
                }
                s_Logger.DebugFormat("{0} client certificate(s) offered to {1}", proxy.ClientCertificates.Count, proxy.Url);
            }

            try
            {
                s_Logger.DebugFormat("Probe of {0} answered {1}", proxy.Url, probe());
            }
            catch (Exception ex)
            {
                s_Logger.Error("The probe call to " + proxy.Url + " failed.", ex);
                throw;
            }
        }

        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
