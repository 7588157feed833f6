/*
 * Connects to a CRM organization service and moves data for batch geocoding. It reads which
 * entities are mapped, their address and coordinate field names, and the views that select
 * records, then pages those records into a DataTable. Login, or the Service setter, fills _service
 * and _context, and every later method relies on that state, so a connection must come first. The
 * dictionary from RetrieveEntityMap links reading and writing: RetrieveRecords reads fields
 * through it, and AddEntityInContext queues coordinate updates through it, which UpdateRecords
 * then saves in one batch. Workflows for an entity can also be listed and run per record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Data;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using System.ServiceModel;

namespace Solralia.Maplytics.BatchGeocoding
{
    public class CRMHandler
    {
        #region Global Variables

        /// <summary>
        /// Shared by every query and execute call, and null until Login succeeds or Service is set.
        /// A data method called before then fails inside its own try block and rethrows with its
        /// wrapped message. Assigning this public field directly bypasses the Service setter and
        /// leaves _context built on the earlier service.
        /// </summary>
        public IOrganizationService _service = null;
        /// <summary>
        /// Tracks entities queued by AddEntityInContext until UpdateRecords saves them. It is
        /// replaced whenever a new service is set, and anything queued on the old context is then
        /// no longer saved by UpdateRecords.
        /// </summary>
        private OrganizationServiceContext _context = null;

        /// <summary>
        /// GetOrganizations installs this callback process-wide through ServicePointManager. It
        /// accepts a server certificate only when the platform reported no SSL policy error, so
        /// name mismatches, untrusted chains or missing certificates make the HTTPS call fail.
        /// </summary>
        private static bool AcceptValidCertificatePolicy(Object sender, X509Certificate certificate, X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Get the _service property  for connection. 
        /// </summary>
        public IOrganizationService Service
        {
            get
            {
                return _service;
            }
            set
            {
                _service = value;
                // The context is rebuilt for each new service so that tracked updates always go
                // through the current connection. Set Service before queuing updates, not after.
                _context = new OrganizationServiceContext(_service);
            }
        }

        #endregion

        #region Public Methods

        #region Connection

        /// <summary>
        /// Creates the connection with CRM
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public bool Login(ConfigurationDetails configuration)
        {
            // GetOrganizationProxy either returns true or throws, so in practice Login returns
            // true or throws and never returns false.
            bool isConnected = false;
            try
            {

                // The enum name is lowercased and matched as text, so only the four provider types
                // below get an OrganizationUri built here. Any other value, such as None, falls to
                // default and keeps whatever OrganizationUri the caller already set.
                string endpoint = (configuration.EndpointType).ToString().ToLowerInvariant();

                switch (endpoint)
                {
                    case "activedirectory":
                        // The on-premises layout puts the organization name in the path: server
                        // address, then "/", then the organization name, then the service path.
                        configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/" + configuration.OrganizationName + "/XRMServices/2011/Organization.svc");
                        configuration.EndpointType = AuthenticationProviderType.ActiveDirectory;
                        break;

                    case "federation":
                        // This case-insensitive check looks for the organization name inside the
                        // server address, for example when it is part of the host name. If found,
                        // the name is not added again as a path segment. Otherwise the Active
                        // Directory layout is used. An empty organization name always counts as
                        // contained, so no segment is added.
                        if (Convert.ToString(configuration.ServerAddress).ToLowerInvariant().Contains(Convert.ToString(configuration.OrganizationName).ToLowerInvariant()))
                        {
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.Federation;
                        }
                        else
                        {
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/" + configuration.OrganizationName + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.Federation;
                        }
                        break;

                    case "liveid":
                        // For LiveId and online federation the server address alone locates the
                        // organization, so only the service path is appended.
                        configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                        configuration.EndpointType = AuthenticationProviderType.LiveId;
                        break;

                    case "onlinefederation":
                        {
                            configuration.OrganizationUri = new Uri(configuration.ServerAddress + "/XRMServices/2011/Organization.svc");
                            configuration.EndpointType = AuthenticationProviderType.OnlineFederation;
                            break;

                        }
                    default:
                        //this could be anything from empty string to any unusual input
                        // be carefull since default case is true for empty strings, nulls etc.
                        break;
                }

                // it is required to get the device credentials.
                if (configuration.EndpointType == AuthenticationProviderType.OnlineFederation || configuration.EndpointType == AuthenticationProviderType.LiveId)
                {
                    // GetProxy sends device credentials as supporting credentials for LiveId, so
                    // they must be loaded before GetOrganizationProxy runs. They are also loaded
                    // for OnlineFederation, though GetProxy attaches them only for LiveId.
                    configuration.DeviceCredentials = DeviceIdManager.LoadOrRegisterDevice();
                }

                isConnected = GetOrganizationProxy(configuration);

            }
            catch (Exception)
            {
                // Any failure in building the URI, loading device credentials or connecting is
                // replaced by this fixed message. That includes the method-prefixed message from
                // GetOrganizationProxy. No inner exception is kept, so callers cannot tell these
                // causes apart.
                throw new Exception("Invalid credentials. Please check and try again.");
            }

            return isConnected;
        }


        /// <summary>
        /// Intializes the organization service proxy.
        /// </summary>
        /// <param name="serverConfiguration"></param>
        /// <returns></returns>
        private bool GetOrganizationProxy(ConfigurationDetails serverConfiguration)
        {
            string methodName = "GetOrganizationProxy: ";
            bool isConnected = false;

            try
            {
                // Only the organization service is requested here, so GetProxy never takes its
                // null-returning path for this call.
                OrganizationServiceProxy orgProxy = GetProxy<IOrganizationService, OrganizationServiceProxy>(serverConfiguration);

                // Both fields are assigned before the connection check below runs.
                _service = orgProxy;
                _context = new OrganizationServiceContext(_service);

                //Verifying the connection by Getting current user guid
                WhoAmIRequest request = new WhoAmIRequest();
                // WhoAmI is a small round trip that forces authentication and reachability to be
                // tested now rather than at the first real query. Its response is not used.
                _service.Execute(request);

                isConnected = true;
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                // Service faults carry their readable text in Detail, so that text is used. Other
                // exceptions use their own Message. Both get the method-name prefix, though Login
                // replaces the whole message.
                throw new Exception(methodName + ex.Detail.Message);

            }
            catch (Exception ex)
            {
                throw new Exception(methodName + ex.Message);
            }

            return isConnected;

        }

        /// <summary>
        /// Gets the organization service proxy.
        /// </summary>
        /// <typeparam name="TService"></typeparam>
        /// <typeparam name="TProxy"></typeparam>
        /// <param name="currentConfig"></param>
        /// <returns></returns>
        private static OrganizationServiceProxy GetProxy<TService, TProxy>(ConfigurationDetails currentConfig) where TService : class where TProxy : ServiceProxy<TService>
        {

            // TService chooses the branch. For IOrganizationService, the organization URI and any
            // cached management object are used. For any other service type, the discovery URI is
            // used and no proxy is returned.
            bool isOrganizationService = typeof(TService).Equals(typeof(IOrganizationService));

            //Default Organization and Discovery URI
            Uri uri = isOrganizationService ? currentConfig.OrganizationUri : currentConfig.DiscoveryUri;
            // A management object stored by an earlier call is reused, so service metadata is not
            // fetched again. Otherwise CreateManagement reads it from the URI.
            IServiceManagement<TService> org = (isOrganizationService && currentConfig.OrganizationServiceManagement != null) ? (IServiceManagement<TService>)currentConfig.OrganizationServiceManagement : ServiceConfigurationFactory.CreateManagement<TService>(uri);

            //Set the orgsvclocation to Organization Management Proxy
            if (isOrganizationService && currentConfig.OrganizationTokenResponse == null)
            {
                // The management object is stored only while no token has been saved. This writes
                // connection state back into the configuration, so the same ConfigurationDetails
                // carries it into later calls.
                currentConfig.OrganizationServiceManagement = (IServiceManagement<IOrganizationService>)org;
            }

            //Set the user credentials.
            AuthenticationCredentials credentials = new AuthenticationCredentials();
            // A non-blank user principal name takes precedence. Only when it is null, empty or
            // whitespace are the configured client credentials sent.
            if (!string.IsNullOrWhiteSpace(currentConfig.UserPrincipalName))
            {
                credentials.UserPrincipalName = currentConfig.UserPrincipalName;
            }
            else
            {
                credentials.ClientCredentials = currentConfig.Credentials;
            }


            // Active Directory uses the credentials directly. Every other provider type first
            // exchanges them for a security token.
            if (currentConfig.EndpointType != AuthenticationProviderType.ActiveDirectory)// then its either federated, claims not yet handled, live
            {
                if (currentConfig.EndpointType == AuthenticationProviderType.LiveId)
                {
                    // LiveId needs the registered device as a second identity, so the device
                    // credentials loaded in Login are nested as supporting credentials.
                    credentials.SupportingCredentials = new AuthenticationCredentials
                    {
                        ClientCredentials = currentConfig.DeviceCredentials
                    };
                }

                //Get the Security token
                AuthenticationCredentials cred = org.Authenticate(credentials);
                if (isOrganizationService)
                {
                    currentConfig.OrganizationTokenResponse = cred.SecurityTokenResponse;
                    return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, currentConfig.OrganizationTokenResponse);
                }
            }


            if (isOrganizationService)
            {
                // Only the Active Directory path with the organization service reaches this point.
                // It builds the proxy from the credential object assembled above.
                return new OrganizationServiceProxy(currentConfig.OrganizationServiceManagement, credentials.ClientCredentials);
            }


            // Only non-organization service types reach this point, so callers get null instead of
            // a proxy.
            return null;
        }


        /// <summary>
        /// Gets the organizations.
        /// </summary>
        /// <param name="crmConfig"></param>
        /// <returns></returns>
        public Dictionary<string, Object> GetOrganizations(ConfigurationDetails crmConfig)
        {
            DiscoveryServiceProxy discoveryServiceProxy = null;
            Dictionary<string, Object> orgData = new Dictionary<string, Object>();

            try
            {
                // The discovery URI is always rebuilt from ServerAddress, overwriting any earlier
                // value. The loaded discovery configuration is kept on crmConfig.
                crmConfig.DiscoveryUri = new Uri(String.Format("{0}/XRMServices/2011/Discovery.svc", crmConfig.ServerAddress));
                crmConfig.discoConfig = ServiceConfigurationFactory.CreateConfiguration<IDiscoveryService>(crmConfig.DiscoveryUri);

                // This assignment is process-wide. From here on, every HTTPS request that goes
                // through ServicePointManager in this process uses the no-policy-error rule, not
                // just discovery calls.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptValidCertificatePolicy;

                discoveryServiceProxy = new DiscoveryServiceProxy(crmConfig.discoConfig, crmConfig.Credentials);

                // Disposing closes the discovery channel after its single request.
                using (discoveryServiceProxy)
                {

                    // Obtain organization information from the Discovery service. 
                    if (discoveryServiceProxy != null)
                    {
                        // Obtain information about the organizations that the system user belongs to. 
                        RetrieveOrganizationsRequest orgRequest = new RetrieveOrganizationsRequest();
                        RetrieveOrganizationsResponse orgResponse = (RetrieveOrganizationsResponse)discoveryServiceProxy.Execute(orgRequest);

                        if (orgResponse.Details != null)
                        {
                            foreach (OrganizationDetail orgDetail in orgResponse.Details)
                            {
                                // UniqueName becomes the key and FriendlyName the value. A
                                // repeated UniqueName makes Add throw, and the empty catch below
                                // swallows it, leaving only the organizations added before that
                                // point.
                                orgData.Add(orgDetail.UniqueName, orgDetail.FriendlyName);
                            }
                        }
                    }
                }

            }
            catch (FaultException<Microsoft.Xrm.Sdk.DiscoveryServiceFault>)
            {

            }
            catch (Exception)
            {

            }
            return orgData;
        }

        #endregion

        #region To Get Entity Details


        /// <summary>
        /// Gets the list of entities connected with "ikl_entitymap" entity
        /// to display in entity combo box.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Object> RetrieveEntityName()
        {
            Dictionary<string, Object> entityList = new Dictionary<string, Object>();

            try
            {
                // Selects only mapping rows with no ikl_linkto value, ordered by ikl_entityname.
                string strFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='ikl_entitymap'>
                    <attribute name='ikl_entitymapid' />
                    <attribute name='ikl_entityname' />
                    <order attribute='ikl_entityname' descending='false' />
                    <filter type='and'>                   
                     <condition attribute='ikl_linkto' operator='null' />
                    </filter>
                    </entity>
                    </fetch>";

                FetchExpression fexp = new FetchExpression(strFetch);
                EntityCollection retrieved = _service.RetrieveMultiple(fexp);


                // This placeholder is added before any results so a bound list has a default item.
                // A mapping row with that exact name is skipped by the duplicate check below.
                entityList.Add("Select Entity", "Select Entity");

                foreach (Entity item in retrieved.Entities)
                {
                    // A row without ikl_entityname yields an empty-string key. Duplicate names,
                    // including several blank ones, are added only once.
                    var entityname = item.Attributes.Contains("ikl_entityname") ? (string)item.Attributes["ikl_entityname"] : "";

                    if (!entityList.ContainsKey(entityname))
                    {
                        entityList.Add(entityname, entityname);
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Only the message is carried into the new exception; the original type and stack
                // are not.
                throw new System.Exception(ex.Message);
            }
            return entityList;

        }

        /// <summary>
        /// Gets the list of attributes defined in "ikl_entitymap" entity.
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public Dictionary<string, object> RetrieveEntityMap(string entityName)
        {
            Dictionary<string, object> entityMap = new Dictionary<string, object>();
            try
            {
                // SecurityElement.Escape replaces quotes, ampersands and angle brackets in
                // entityName. This keeps the name inside the value attribute of its condition and
                // stops it from altering the query.
                string strFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='ikl_entitymap'>
                    <attribute name='ikl_entitymapid' />
                    <attribute name='ikl_entityname' />
                    <attribute name='ikl_zipcode' />
                    <attribute name='ikl_title' />
                    <attribute name='ikl_longitude' />
                    <attribute name='ikl_latitude' />
                    <attribute name='ikl_county' />
                    <attribute name='ikl_country' />
                    <attribute name='ikl_city' />
                    <attribute name='ikl_address_line3' />
                    <attribute name='ikl_address_line2' />
                    <attribute name='ikl_address_line1' />
                    <attribute name='ikl_state' />
                     <attribute name='ikl_query' />
                    <order attribute='ikl_entityname' descending='false' />
                    <filter type='and'>
                    <condition attribute='ikl_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(entityName) + @"' />
                     <condition attribute='ikl_linkto' operator='null' />
                    </filter>
                    </entity>
                    </fetch>";

                FetchExpression fexp = new FetchExpression(strFetch);
                EntityCollection retrieved = _service.RetrieveMultiple(fexp);

                // Each key is added only if absent, and the first row adds all thirteen keys. Only
                // the first returned row is therefore used, and later rows change nothing. With no
                // matching row the dictionary stays empty, and RetrieveRecords, which indexes
                // these keys directly, then throws.
                foreach (Entity item in retrieved.Entities)
                {
                    if (!entityMap.ContainsKey("Name"))
                        entityMap.Add("Name", item.Attributes.Contains("ikl_title") ? (string)item.Attributes["ikl_title"] : "");

                    if (!entityMap.ContainsKey("EntityName"))
                        entityMap.Add("EntityName", item.Attributes.Contains("ikl_entityname") ? (string)item.Attributes["ikl_entityname"] : "");

                    if (!entityMap.ContainsKey("Address1_line1"))
                        entityMap.Add("Address1_line1", item.Attributes.Contains("ikl_address_line1") ? (string)item.Attributes["ikl_address_line1"] : "");

                    if (!entityMap.ContainsKey("Address1_line2"))
                        entityMap.Add("Address1_line2", item.Attributes.Contains("ikl_address_line2") ? (string)item.Attributes["ikl_address_line2"] : "");

                    if (!entityMap.ContainsKey("Address1_line3"))
                        entityMap.Add("Address1_line3", item.Attributes.Contains("ikl_address_line3") ? (string)item.Attributes["ikl_address_line3"] : "");

                    if (!entityMap.ContainsKey("City"))
                        entityMap.Add("City", item.Attributes.Contains("ikl_city") ? (string)item.Attributes["ikl_city"] : "");

                    if (!entityMap.ContainsKey("State"))
                        entityMap.Add("State", item.Attributes.Contains("ikl_state") ? (string)item.Attributes["ikl_state"] : "");

                    if (!entityMap.ContainsKey("County"))
                        entityMap.Add("County", item.Attributes.Contains("ikl_county") ? (string)item.Attributes["ikl_county"] : "");

                    if (!entityMap.ContainsKey("Country"))
                        entityMap.Add("Country", item.Attributes.Contains("ikl_country") ? (string)item.Attributes["ikl_country"] : "");

                    if (!entityMap.ContainsKey("Postalcode"))
                        entityMap.Add("Postalcode", item.Attributes.Contains("ikl_zipcode") ? (string)item.Attributes["ikl_zipcode"] : "");

                    if (!entityMap.ContainsKey("Latitude"))
                        entityMap.Add("Latitude", item.Attributes.Contains("ikl_latitude") ? (string)item.Attributes["ikl_latitude"] : "");

                    if (!entityMap.ContainsKey("Longitude"))
                        entityMap.Add("Longitude", item.Attributes.Contains("ikl_longitude") ? (string)item.Attributes["ikl_longitude"] : "");

                    if (!entityMap.ContainsKey("Fetchxml"))
                        entityMap.Add("Fetchxml", item.Attributes.Contains("ikl_query") ? (string)item.Attributes["ikl_query"] : "");
                }

            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return entityMap;

        }

        /// <summary>
        /// Gets the system and user views of the entity.
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public List<ViewsInfo> RetrieveViews(string entityName)
        {
            List<ViewsInfo> viewsInfo = new List<ViewsInfo>();

            string methodName = "RetrieveViews: ";
            try
            {
                // System views are added first, then user views, into the same list. A failure in
                // either aborts the whole call, and the text stacks both prefixes, e.g.
                // "RetrieveViews:  RetrieveSystemViews:  " followed by the original message.
                RetrieveSystemViews(entityName, ref viewsInfo);

                RetrieveUserViews(entityName, ref viewsInfo);
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }

            return viewsInfo;
        }


        private void RetrieveSystemViews(string entityName, ref List<ViewsInfo> lstViewInfo)
        {
            ConditionExpression conentityName = null;
            ConditionExpression ConQueryType = null;
            FilterExpression FilterViews = null;
            QueryExpression Views = null;
            EntityCollection retrievedViewRecs = null;
            ViewsInfo viewInfo = null;

            string methodName = "RetrieveSystemViews: ";
            try
            {
                conentityName = new ConditionExpression();
                conentityName.AttributeName = "returnedtypecode";
                conentityName.Operator = ConditionOperator.Equal;
                // returnedtypecode is compared with the lowercased entity name, so callers may
                // pass any casing.
                conentityName.Values.Add(entityName.ToLowerInvariant());

                ConQueryType = new ConditionExpression();
                ConQueryType.AttributeName = "querytype";
                ConQueryType.Operator = ConditionOperator.Equal;
                // Restricts results to main application views and leaves out the other saved query
                // types.
                ConQueryType.Values.Add(SavedQueryQueryType.MainApplicationView);

                FilterViews = new FilterExpression();
                FilterViews.FilterOperator = LogicalOperator.And;
                FilterViews.Conditions.Add(conentityName);
                FilterViews.Conditions.Add(ConQueryType);

                Views = new QueryExpression
                {
                    EntityName = "savedquery",
                    ColumnSet = new ColumnSet { AllColumns = true },
                    Criteria = FilterViews
                };

                retrievedViewRecs = _service.RetrieveMultiple(Views);

                foreach (Entity viewRec in retrievedViewRecs.Entities)
                {
                    // Views without query text are skipped, so every system view in the list
                    // carries non-empty FetchXML.
                    if (viewRec.Attributes.Contains("fetchxml") && (string)viewRec.Attributes["fetchxml"] != "" && (string)viewRec.Attributes["fetchxml"] != null)
                    {
                        viewInfo = new ViewsInfo();

                        viewInfo.Id = viewRec.Id;
                        viewInfo.Name = viewRec.Attributes.Contains("name") ? (string)viewRec.Attributes["name"] : "";
                        viewInfo.FetchXML = viewRec.Attributes.Contains("fetchxml") ? (string)viewRec.Attributes["fetchxml"] : "";
                        lstViewInfo.Add(viewInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }


        private void RetrieveUserViews(string entityName, ref List<ViewsInfo> lstViewInfo)
        {

            ConditionExpression conentityName = null;
            FilterExpression FilterViews = null;
            QueryExpression UserViews = null;
            ViewsInfo viewInfo = null;

            string methodName = "RetrieveUserViews: ";
            try
            {
                conentityName = new ConditionExpression();
                conentityName.AttributeName = "returnedtypecode";
                conentityName.Operator = ConditionOperator.Equal;
                conentityName.Values.Add(entityName.ToLowerInvariant());


                FilterViews = new FilterExpression();
                FilterViews.FilterOperator = LogicalOperator.And;
                FilterViews.Conditions.Add(conentityName);

                // Personal views are filtered only by entity. Unlike system views there is no
                // query-type or empty-FetchXML filter, so an entry may have FetchXML "".
                UserViews = new QueryExpression
                {
                    EntityName = "userquery",
                    ColumnSet = new ColumnSet { AllColumns = true },
                    Criteria = FilterViews
                };

                EntityCollection retrievedViewRecs = _service.RetrieveMultiple(UserViews);

                foreach (Entity viewRec in retrievedViewRecs.Entities)
                {
                    viewInfo = new ViewsInfo();
                    viewInfo.Id = viewRec.Id;
                    viewInfo.Name = viewRec.Attributes.Contains("name") ? (string)viewRec.Attributes["name"] : "";
                    viewInfo.FetchXML = viewRec.Attributes.Contains("fetchxml") ? (string)viewRec.Attributes["fetchxml"] : "";
                    lstViewInfo.Add(viewInfo);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }

        #endregion

        #region Maps To The Records

        /// <summary>
        /// Gets the bing keys and returnd to user. 
        /// </summary>
        /// <returns></returns>
        public string RetrieveBingMapKey()
        {
            FetchExpression fetchExpression = null;
            Entity entity = null;
            EntityCollection collection = null;
            string KeyValue = string.Empty;

            string methodName = "RetrieveBingMapKey: ";
            try
            {
                // Reads map configuration rows filtered on a fixed product name and returns their
                // ikl_mapcredentials value.
                string strFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                <entity name='ikl_mapconfigurationdetails'>
                <attribute name='ikl_mapconfigurationdetailsid' />
                <attribute name='ikl_productname' />
                <attribute name='ikl_mapcredentials' />
                <order attribute='ikl_productname' descending='false' />
                <filter type='and'>
                <condition attribute='ikl_productname' operator='eq' value='Maplytics' />
                </filter>
                </entity>
                </fetch>";

                fetchExpression = new FetchExpression(strFetch);
                collection = _service.RetrieveMultiple(fetchExpression);
                // An empty result returns string.Empty, but a first row without ikl_mapcredentials
                // returns null, so callers must handle both. When several rows match, the first in
                // ikl_productname order wins.
                if (collection.Entities.Count > 0)
                {
                    entity = collection[0];
                    KeyValue = entity.Attributes.Contains("ikl_mapcredentials") ? (string)entity.Attributes["ikl_mapcredentials"] : null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);

            }

            return KeyValue;
        }

        /// <summary>
        /// Retrieves records.
        /// </summary>
        /// <param name="entityMap"></param>
        /// <param name="fetchXml"></param>
        /// <returns></returns>
        public DataTable RetrieveRecords(Dictionary<string, object> entityMap, string fetchXml)
        {
            EntityCollection collection = null;
            // FetchXML paging starts at page 1. The cookie is null for the first request and is
            // then taken from each response.
            int pageIndex = 1;
            string cookie = null;
            DataTable dataTable = null;

            string methodName = "RetrieveRecords: ";
            try
            {
                dataTable = CreateDatatable();

                while (true)
                {
                    // CreateXml sets page and, once known, paging-cookie on the root fetch
                    // element. Its output replaces fetchXml, so each pass edits the previous
                    // page's query. XmlAttributeCollection.Append replaces an attribute of the
                    // same name instead of duplicating it.
                    fetchXml = CreateXml(fetchXml, cookie, pageIndex);

                    FetchExpression fexp = new FetchExpression(fetchXml);
                    collection = _service.RetrieveMultiple(fexp);

                    foreach (Entity entity in collection.Entities)
                    {
                        DataRow row = dataTable.NewRow();


                        // Each entityMap value is read as an attribute logical name. Every key
                        // used here must exist, or the indexer throws and the call fails with
                        // RetrieveRecords' prefix.
                        row["Name"] = GetAttributeValue(entity, entityMap["Name"].ToString());
                        string Address = GetAttributeValue(entity, entityMap["Address1_line1"].ToString());


                        // Lines are joined with single spaces even when blank: "12 High St", ""
                        // and "" give "12 High St" followed by two spaces.
                        Address += " " + GetAttributeValue(entity, entityMap["Address1_line2"].ToString());


                        Address += " " + GetAttributeValue(entity, entityMap["Address1_line3"].ToString());

                        row["Address"] = Address;
                        row["City"] = GetAttributeValue(entity, entityMap["City"].ToString());

                        row["State"] = GetAttributeValue(entity, entityMap["State"].ToString());

                        row["County"] = GetAttributeValue(entity, entityMap["County"].ToString());

                        row["Country"] = GetAttributeValue(entity, entityMap["Country"].ToString());

                        row["PostalCode"] = GetAttributeValue(entity, entityMap["Postalcode"].ToString());

                        row["Latitude"] = (entity.Attributes.Contains(entityMap["Latitude"].ToString())) ? Math.Round(Convert.ToDouble(GetAttributeValue(entity, entityMap["Latitude"].ToString())), 4) : 0;

                        row["Longitude"] = (entity.Attributes.Contains(entityMap["Longitude"].ToString())) ? Math.Round(Convert.ToDouble(GetAttributeValue(entity, entityMap["Longitude"].ToString())), 4) : 0;


                        // The record Id is kept so AddEntityInContext can later address the same
                        // record.
                        row["Guid"] = entity.Id;

                        dataTable.Rows.Add(row);
                    }

                    // MoreRecords signals another page. The page number and server cookie advance
                    // together, because the cookie marks the position this page reached.
                    if (collection.MoreRecords)
                    {
                        {
                            // Increment the page number to retrieve the next page.
                            pageIndex++;
                            // Set the paging cookie to the paging cookie returned from current results.                            
                            cookie = collection.PagingCookie;
                        }
                    }
                    else
                    {
                        // If no more records in the result nodes, exit the loop.
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
            return dataTable;
        }

        #region Supporting Function For Geocoding

        /// <summary>
        /// Turns an attribute into text by its runtime type name. A missing attribute, or any type
        /// not listed below, gives an empty string. Unlisted types include bool, DateTime and the
        /// AliasedValue returned for linked-entity columns.
        /// </summary>
        private string GetAttributeValue(Entity entity, string attributeName)
        {
            string methodName = "GetAttributeValue: ";
            string value = string.Empty;
            try
            {
                if (entity.Attributes.ContainsKey(attributeName))
                {
                    var typename = entity.Attributes[attributeName].GetType().Name;

                    switch (typename.ToLower())
                    {
                        case "int32":
                            value = ((int)entity.Attributes[attributeName]).ToString();
                            break;
                        case "optionsetvalue":
                            // Option sets use the label from FormattedValues instead of the
                            // numeric value. The label must have come back with the entity,
                            // otherwise the lookup throws and is wrapped.
                            value = entity.FormattedValues[attributeName];
                            break;
                        case "decimal":
                            value = ((decimal)entity.Attributes[attributeName]).ToString();
                            break;
                        case "entityreference":
                            // Lookups give the referenced record's display name, not its Id.
                            value = ((EntityReference)entity.Attributes[attributeName]).Name.ToString();
                            break;
                        case "string":
                            value = (String)entity.Attributes[attributeName];
                            break;
                        case "double":
                            value = ((double)entity.Attributes[attributeName]).ToString();
                            break;
                        case "money":
                            // Money gives its decimal amount with no currency symbol.
                            value = ((Money)entity.Attributes[attributeName]).Value.ToString();
                            break;

                    }

                }
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                throw new Exception(methodName + ex.Detail.Message);
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + ex.Message);
            }

            return value;
        }

        /// <summary>
        /// Creates the records data table.
        /// </summary>
        /// <returns></returns>
        public DataTable CreateDatatable()
        {
            DataTable dataTable = new DataTable();
            try
            {
                // Columns are added without a type, so each holds strings. RetrieveRecords writes
                // these exact names, including "PostalCode", which differs in case from the
                // entityMap key "Postalcode".
                dataTable.Columns.Add("Name");
                dataTable.Columns.Add("Address");
                dataTable.Columns.Add("City");
                dataTable.Columns.Add("State");
                dataTable.Columns.Add("County");
                dataTable.Columns.Add("PostalCode");
                dataTable.Columns.Add("Country");
                dataTable.Columns.Add("Latitude");
                dataTable.Columns.Add("Longitude");
                dataTable.Columns.Add("Guid");
            }
            catch (System.Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return dataTable;
        }

        /// <summary>
        /// This function creates FetchXML on page index.
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="cookie"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public string CreateXml(string xml, string cookie, int page)
        {
            string methodName = "CreateXml ";
            string strXml = string.Empty;
            XmlDocument doc = null;
            StringReader stringReader = null;
            XmlTextReader reader = null;

            try
            {
                stringReader = new StringReader(xml);
                reader = new XmlTextReader(stringReader);
                // DTD processing is prohibited, so a query carrying a document type declaration
                // fails to load instead of being expanded.
                reader.DtdProcessing = DtdProcessing.Prohibit;

                // Load document
                doc = new XmlDocument();
                doc.Load(reader);

                strXml = CreateXml(doc, cookie, page);
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }

            return strXml;
        }


        /// <summary>
        /// Creates the XML.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="cookie"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public string CreateXml(XmlDocument doc, string cookie, int page)
        {
            string methodName = "CreateXml ";
            XmlAttribute pagingAttr = null;
            XmlAttribute pageAttr = null;
            StringBuilder sb = null;
            StringWriter stringWriter = null;
            XmlTextWriter writer = null;
            try
            {
                // The paging attributes go on the root element, which in FetchXML is the fetch
                // element.
                XmlAttributeCollection attrs = doc.DocumentElement.Attributes;

                // On the first page no cookie is added, so any paging-cookie already in the input
                // stays. A later cookie replaces it.
                if (cookie != null)
                {
                    pagingAttr = doc.CreateAttribute("paging-cookie");
                    pagingAttr.Value = cookie;
                    attrs.Append(pagingAttr);
                }
                pageAttr = doc.CreateAttribute("page");
                pageAttr.Value = Convert.ToString(page);
                attrs.Append(pageAttr);


                // The document is written back to text. This overload changes the passed document
                // in place, so a caller reusing doc sees the added attributes.
                sb = new StringBuilder(1024);
                stringWriter = new StringWriter(sb);

                writer = new XmlTextWriter(stringWriter);
                doc.WriteTo(writer);
                writer.Close();
            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Updates the records.
        /// </summary>
        public SaveChangesResultCollection UpdateRecords()
        {
            string methodName = "UpdateRecords  ";
            SaveChangesResultCollection changesResultCollection = null;

            try
            {

                // ContinueOnError keeps sending the remaining queued changes after one fails
                // instead of stopping at the first error. Results are reported per change in the
                // returned collection. Only entities queued through AddEntityInContext on the
                // current context are sent.
                changesResultCollection = _context.SaveChanges(SaveChangesOptions.ContinueOnError);

            }

            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                throw new Exception(methodName + " " + ex.Detail.Message);

            }
            catch (Exception ex)
            {

                throw new Exception(methodName + " " + ex.Message);
            }

            return changesResultCollection;

        }

        /// <summary>
        /// Adds the entity in context to update.
        /// </summary>
        /// <param name="entityInfo"></param>
        /// <param name="entityMap"></param>
        public void AddEntityInContext(EntityInfo entityInfo, Dictionary<string, object> entityMap)
        {
            string methodName = "AddEntityInContext  ";

            Entity Entity = null;
            double latitude = 0.0;
            double longitude = 0.0;
            Guid Entityid = Guid.Empty;

            try
            {
                if (entityInfo.EntityName != null)
                {
                    // The logical name is lowercased because logical names are lowercase.
                    Entity = new Entity(entityInfo.EntityName.ToLowerInvariant());
                }
                if (entityInfo.Latitude != null && entityMap.ContainsKey("Latitude"))
                {
                    latitude = Convert.ToDouble(entityInfo.Latitude);
                    Entity[entityMap["Latitude"].ToString()] = latitude;
                }
                if (entityInfo.Longitude != null && entityMap.ContainsKey("Longitude"))
                {
                    longitude = Convert.ToDouble(entityInfo.Longitude);
                    Entity[entityMap["Longitude"].ToString()] = longitude;
                }
                if (entityInfo.Id != null)
                {
                    // Id must be a GUID string. Any other format makes the Guid constructor throw,
                    // and the error is wrapped with the method name.
                    Entityid = new Guid(entityInfo.Id);
                    Entity.Id = Entityid;
                }
                // Attach starts tracking this new object and UpdateObject marks it modified.
                // UpdateRecords then sends it as an update of the existing record with that Id,
                // not as a create.
                _context.Attach(Entity);
                _context.UpdateObject(Entity);
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                throw new Exception(methodName + " " + ex.Detail.Message);

            }
            catch (Exception ex)
            {
                throw new Exception(methodName + " " + ex.Message);
            }
        }

        #endregion

        #region Geocodingwrt Workflows

        #region Read Workflows List
        /// <summary>
        /// Reads the workflow. 
        /// </summary>
        /// <returns></returns>
        public DataTable ReadWorkflowsList(string entity)
        {
            string strFetch = "";
            FetchExpression fexp = null;
            EntityCollection retrieved = null;
            int? targettypecode = -1;
            DataTable wfListData = null;

            try
            {

                // Workflows point to their entity by object type code, so metadata is fetched to
                // turn the logical name into that code. Only ObjectTypeCode is read from it.
                EntityMetadata Emd = ReterieveEntityMetadata(entity);
                targettypecode = Emd.ObjectTypeCode;

                // Filters workflows on fixed type and category values or the user's language, plus
                // the entity's type code. The numeric condition values are used as written.
                strFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                    <entity name='workflow'>
                    <attribute name='workflowid' />
                    <attribute name='name' />               
                    <attribute name='primaryentity' />
                    <attribute name='statecode' />  
                    <attribute name='ownerid' />                     
                    <filter type='and'>
                    <condition attribute='type' operator='eq' value='1' />                    
                    <filter type='or'>
                    <condition attribute='category' operator='eq' value='0' />
                    <condition attribute='languagecode' operator='eq-userlanguage' />                    
                    </filter>
                    <condition attribute='primaryentity' operator='eq' value='" + targettypecode + @"' />
                    </filter>
                    </entity>
                    </fetch>";

                fexp = new FetchExpression(strFetch);
                retrieved = _service.RetrieveMultiple(fexp);
                wfListData = CreateWFListDatatable();
                foreach (Entity item in retrieved.Entities)
                {
                    DataRow row = wfListData.NewRow();
                    // A workflow without a name gets "". Its Id is kept so ExecuteWF can run the
                    // chosen workflow.
                    row["Name"] = item.Attributes.Contains("name") ? item.Attributes["name"] : "";
                    row["Guid"] = item.Id;
                    wfListData.Rows.Add(row);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
            return wfListData;

        }

        /// <summary>
        /// Creates the WF list datatable.
        /// </summary>
        /// <returns></returns>
        public DataTable CreateWFListDatatable()
        {
            DataTable dataTableWFlist = new DataTable();
            try
            {
                dataTableWFlist.Columns.Add("Name");
                dataTableWFlist.Columns.Add("Guid");
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }

            return dataTableWFlist;
        }

        #endregion


        /// <summary>
        /// Gets the meta data details of requested entity.
        /// </summary>
        /// <param name="entitylogicalname"></param>
        /// <returns></returns>
        public EntityMetadata ReterieveEntityMetadata(string entitylogicalname)
        {
            EntityMetadata res = null;
            try
            {
                RetrieveEntityRequest entityReq = new RetrieveEntityRequest();
                entityReq.LogicalName = entitylogicalname;
                // EntityFilters.All asks for the entity together with its attributes, privileges
                // and relationships.
                entityReq.EntityFilters = EntityFilters.All;

                RetrieveEntityResponse entityRes = (RetrieveEntityResponse)_service.Execute(entityReq);
                res = entityRes.EntityMetadata;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return res;

        }


        /// <summary>
        /// Execute selected workflow.
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="workflowId"></param>
        internal void ExecuteWF(Guid entityId, Guid workflowId)
        {

            try
            {
                // Starts the workflow against a single record. The response is not used, so the
                // caller learns only whether the request was accepted, not whether the workflow
                // finished.
                ExecuteWorkflowRequest request = new ExecuteWorkflowRequest()
                {
                    WorkflowId = workflowId,
                    EntityId = entityId
                };

                _service.Execute(request);


            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion

        #endregion
    }
}
