using System;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;

namespace Solralia.Maplytics.BatchGeocoding
{
    /// <summary>
    /// The server, organization and credentials that CRMHandler signs in with, and the
    /// addresses, management object and token that it fills in while it does.
    /// </summary>
    public class ConfigurationDetails
    {
        public string ServerAddress { get; set; }

        public string OrganizationName { get; set; }

        public Uri OrganizationUri { get; set; }

        public Uri DiscoveryUri { get; set; }

        public AuthenticationProviderType EndpointType { get; set; }

        public ClientCredentials Credentials { get; set; }

        public ClientCredentials DeviceCredentials { get; set; }

        public string UserPrincipalName { get; set; }

        public IServiceManagement<IOrganizationService> OrganizationServiceManagement { get; set; }

        public SecurityTokenResponse OrganizationTokenResponse { get; set; }

        public IServiceConfiguration<IDiscoveryService> discoConfig { get; set; }
    }
}
