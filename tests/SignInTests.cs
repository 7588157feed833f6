/*
 * Tests for CRMHandler's Login and GetOrganizations that point each call at a loopback address
 * nobody listens on, so every call fails. They then check the URIs and device credentials the
 * calls left on the ConfigurationDetails. Each test builds its own address with ClosedServer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xrm.Sdk.Client;
using Solralia.Maplytics.BatchGeocoding;
using Xunit;

namespace BatchGeocoding.Tests
{
    // Login and GetOrganizations need a CRM server. They run here against a closed port on this
    // machine and end in their error results, after building the addresses they sign in with.
    public class SignInTests
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free port. Stopping the listener right away
        /// frees that port again, so a connection to it is refused.
        /// </summary>
        private static string ClosedServer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void LoginBuildsTheOrganizationUriPerEndpointThenReportsInvalidCredentials()
        {
            string server = ClosedServer();
            CRMHandler handler = new CRMHandler();

            ConfigurationDetails onPremises = new ConfigurationDetails
            {
                ServerAddress = server,
                OrganizationName = "contoso",
                EndpointType = AuthenticationProviderType.ActiveDirectory
            };
            Exception error = Assert.Throws<Exception>(() => handler.Login(onPremises));
            Assert.Equal("Invalid credentials. Please check and try again.", error.Message);
            // For ActiveDirectory the organization name goes between the server address and the
            // service path, and no device credentials are set.
            Assert.Equal(new Uri(server + "/contoso/XRMServices/2011/Organization.svc"), onPremises.OrganizationUri);
            Assert.Null(onPremises.DeviceCredentials);

            // A federated address that already holds the organization name, in any case, is used as it is.
            ConfigurationDetails federated = new ConfigurationDetails
            {
                ServerAddress = server + "/contoso",
                OrganizationName = "Contoso",
                EndpointType = AuthenticationProviderType.Federation
            };
            Assert.Throws<Exception>(() => handler.Login(federated));
            // The federated address already ends in "/contoso", so the "Contoso" name is not added
            // a second time.
            Assert.Equal(new Uri(server + "/contoso/XRMServices/2011/Organization.svc"), federated.OrganizationUri);

            ConfigurationDetails online = new ConfigurationDetails
            {
                ServerAddress = server,
                OrganizationName = "contoso",
                EndpointType = AuthenticationProviderType.LiveId
            };
            error = Assert.Throws<Exception>(() => handler.Login(online));
            Assert.Equal("Invalid credentials. Please check and try again.", error.Message);
            // For LiveId the organization name is not added to the path, and device credentials
            // with a non-empty user name are created before the sign-in fails.
            Assert.Equal(new Uri(server + "/XRMServices/2011/Organization.svc"), online.OrganizationUri);
            Assert.NotNull(online.DeviceCredentials);
            Assert.False(string.IsNullOrEmpty(online.DeviceCredentials.UserName.UserName));
            // After three failed logins, the handler still has no service.
            Assert.Null(handler.Service);
        }

        [Fact]
        public void GetOrganizationsBuildsTheDiscoveryUriAndReturnsNoOrganizationsWhenDiscoveryFails()
        {
            string server = ClosedServer();
            ConfigurationDetails configuration = new ConfigurationDetails { ServerAddress = server };

            var organizations = new CRMHandler().GetOrganizations(configuration);

            // A failed discovery call gives an empty result instead of an exception, but
            // DiscoveryUri has already been set.
            Assert.Empty(organizations);
            Assert.Equal(new Uri(server + "/XRMServices/2011/Discovery.svc"), configuration.DiscoveryUri);
        }
    }
}
