// Stand-in for WSE 3.0 (Microsoft.Web.Services3): only what the directory code calls. The client
// protocol is System.Web.Services' own SoapHttpClientProtocol with a policy attached.
using System.Collections.ObjectModel;
using System.Web.Services.Protocols;
using Microsoft.Web.Services3.Design;

namespace Microsoft.Web.Services3
{
    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        public Policy Policy { get; private set; }

        public void SetPolicy(Policy policy)
        {
            Policy = policy;
        }
    }
}

namespace Microsoft.Web.Services3.Design
{
    public abstract class PolicyAssertion
    {
    }

    public class Policy
    {
        private readonly Collection<PolicyAssertion> m_Assertions = new Collection<PolicyAssertion>();

        public Collection<PolicyAssertion> Assertions
        {
            get { return m_Assertions; }
        }
    }
}

// The files import these two namespaces and use nothing from them.
namespace Microsoft.Web.Services3.Addressing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Microsoft.Web.Services3.Messaging
{
    internal static class NamespaceMarker
    {
    }
}
