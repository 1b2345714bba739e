using System;
using System.Web.Services.Protocols;

namespace GARRETRA.EC.GARRETRAWebExtensions
{
    public static class X509CertificateHelper
    {
        public static void SetupCertificates(SoapHttpClientProtocol proxy, Func<bool> probe)
        {
            throw new NotImplementedException("issue 7: X509CertificateHelper.SetupCertificates");
        }
    }
}
