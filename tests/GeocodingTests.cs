/*
 * Tests CRMHandler against an InMemoryOrganizationService. xUnit makes a new class instance for
 * each Fact, so every test starts from its own store holding only the constructor's account field
 * map. Each test seeds records through the Create helper, calls one handler method and checks the
 * table, list, key or exception it gives back. Many re-read the accounts through Records, which
 * runs AccountView with the account field map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Solralia.Maplytics.BatchGeocoding;
using Xunit;

namespace BatchGeocoding.Tests
{
    // The queries, updates and workflow calls, through CRMHandler with the in-memory organization
    // handed in through Service.
    public class GeocodingTests
    {
        /// <summary>
        /// count='2' makes each page hold two records. The five accounts in
        /// RetrieveRecordsReadsEveryPageInViewOrder therefore span three pages (2, 2, 1), and all
        /// five appear only if every page is read.
        /// </summary>
        private const string AccountView = "<fetch version='1.0' mapping='logical' count='2'><entity name='account'><all-attributes /><order attribute='name' /></entity></fetch>";

        private readonly InMemoryOrganizationService _organization = new InMemoryOrganizationService();
        private readonly CRMHandler _handler = new CRMHandler();

        public GeocodingTests()
        {
            // Only account gets an object type code. Contact is left unregistered, which the
            // workflow test relies on.
            _organization.ObjectTypeCodes["account"] = 1;
            _handler.Service = _organization;
            Create("ikl_entitymap", "ikl_entityname", "account", "ikl_title", "name",
                "ikl_address_line1", "address1_line1", "ikl_address_line2", "address1_line2", "ikl_address_line3", "address1_line3",
                "ikl_city", "address1_city", "ikl_state", "address1_stateorprovince", "ikl_county", "address1_county",
                "ikl_country", "address1_country", "ikl_zipcode", "address1_postalcode",
                "ikl_latitude", "address1_latitude", "ikl_longitude", "address1_longitude", "ikl_query", AccountView);
        }

        private Guid Create(string entityName, params object[] attributes)
        {
            Entity record = new Entity(entityName);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                record[(string)attributes[i]] = attributes[i + 1];
            }
            return _organization.Create(record);
        }

        private DataRow[] Records()
        {
            return _handler.RetrieveRecords(_handler.RetrieveEntityMap("account"), AccountView).Rows.Cast<DataRow>().ToArray();
        }

        [Fact]
        public void RetrieveEntityNameListsEachUnlinkedMappedEntityOnceAfterThePlaceholder()
        {
            Create("ikl_entitymap", "ikl_entityname", "contact");
            Create("ikl_entitymap", "ikl_entityname", "account");
            Create("ikl_entitymap", "ikl_entityname", "lead", "ikl_linkto", new EntityReference("ikl_entitymap", Guid.NewGuid()));

            Assert.Equal(new[] { "Select Entity", "account", "contact" }, _handler.RetrieveEntityName().Keys);
        }

        [Fact]
        public void RetrieveEntityMapReadsTheMappedFieldNames()
        {
            Dictionary<string, object> map = _handler.RetrieveEntityMap("Account");

            Assert.Equal(13, map.Count);
            Assert.Equal("name", map["Name"]);
            Assert.Equal("address1_postalcode", map["Postalcode"]);
            Assert.Equal("address1_latitude", map["Latitude"]);
            Assert.Equal(AccountView, map["Fetchxml"]);
            Assert.Empty(_handler.RetrieveEntityMap("contact"));
        }

        [Fact]
        public void RetrieveViewsListsSystemViewsWithAQueryThenUserViews()
        {
            Guid active = Create("savedquery", "name", "Active Accounts", "returnedtypecode", "account", "querytype", SavedQueryQueryType.MainApplicationView, "fetchxml", AccountView);
            Create("savedquery", "name", "No Query", "returnedtypecode", "account", "querytype", SavedQueryQueryType.MainApplicationView, "fetchxml", "");
            Create("savedquery", "name", "Quick Find", "returnedtypecode", "account", "querytype", SavedQueryQueryType.QuickFindSearch, "fetchxml", AccountView);
            Create("savedquery", "name", "Active Contacts", "returnedtypecode", "contact", "querytype", SavedQueryQueryType.MainApplicationView, "fetchxml", AccountView);
            Create("userquery", "name", "Mine", "returnedtypecode", "account");

            // Of the system views, "No Query" is dropped for its empty fetchxml, "Quick Find" for
            // its query type and "Active Contacts" for its entity. The user view follows with an
            // empty FetchXML because none was stored.
            List<ViewsInfo> views = _handler.RetrieveViews("Account");

            Assert.Equal(new[] { "Active Accounts", "Mine" }, views.Select(view => view.Name));
            Assert.Equal(active, views[0].Id);
            Assert.Equal(AccountView, views[0].FetchXML);
            Assert.Equal("", views[1].FetchXML);
        }

        [Fact]
        public void RetrieveBingMapKeyReadsTheConfiguredKey()
        {
            // With no configuration record the key is an empty string, not null.
            Assert.Equal("", _handler.RetrieveBingMapKey());

            Create("ikl_mapconfigurationdetails", "ikl_productname", "Maplytics", "ikl_mapcredentials", "map-key");

            Assert.Equal("map-key", _handler.RetrieveBingMapKey());
        }

        [Fact]
        public void RetrieveRecordsFillsTheGeocodingTable()
        {
            Guid id = Create("account", "name", "Contoso", "address1_line1", "1 Main St", "address1_line2", "Suite 5",
                "address1_city", "Redmond", "address1_country", "USA", "address1_latitude", 47.643949, "address1_longitude", -122.13);

            DataRow row = Assert.Single(Records());

            Assert.Equal("Contoso", row["Name"]);
            // Address is line1, a space, line2, a space, then line3. With line3 missing that gives
            // "1 Main St" + " " + "Suite 5" + " " + "", so the text ends with a space.
            Assert.Equal("1 Main St Suite 5 ", row["Address"]);
            Assert.Equal("Redmond", row["City"]);
            Assert.Equal("USA", row["Country"]);
            Assert.Equal("", row["State"]);
            // 47.643949 comes back as "47.6439", four decimal places, while -122.13 is unchanged.
            // A missing field such as State becomes "".
            Assert.Equal("47.6439", row["Latitude"]);
            Assert.Equal("-122.13", row["Longitude"]);
            Assert.Equal(id.ToString(), row["Guid"]);
        }

        [Fact]
        public void RetrieveRecordsReadsEveryPageInViewOrder()
        {
            foreach (string name in new[] { "E", "C", "A", "D", "B" })
            {
                Create("account", "name", name);
            }

            DataRow[] rows = Records();

            Assert.Equal(new[] { "A", "B", "C", "D", "E" }, rows.Select(row => row["Name"]));
            // Accounts stored without coordinates show "0" as Latitude.
            Assert.All(rows, row => Assert.Equal("0", row["Latitude"]));
        }

        [Fact]
        public void RetrieveRecordsShowsEachFieldTypeAsText()
        {
            Entity account = new Entity("account");
            account["name"] = new EntityReference("contact", Guid.NewGuid()) { Name = "Nancy" };
            account["address1_stateorprovince"] = new OptionSetValue(3);
            account.FormattedValues["address1_stateorprovince"] = "Washington";
            account["address1_county"] = new Money(12.5m);
            account["address1_postalcode"] = 98052;
            account["address1_line1"] = 2.5m;
            _organization.Create(account);

            DataRow row = Assert.Single(Records());

            // A reference shows its Name and an option set its formatted value. Money shows its
            // amount, and the int and decimal show their text. The decimal line1 then gets the two
            // separating spaces: "2.5" + " " + "" + " " + "".
            Assert.Equal("Nancy", row["Name"]);
            Assert.Equal("Washington", row["State"]);
            Assert.Equal("12.5", row["County"]);
            Assert.Equal("98052", row["PostalCode"]);
            Assert.Equal("2.5  ", row["Address"]);
            Assert.Equal("", row["City"]);
        }

        [Fact]
        public void UpdateRecordsWritesTheCoordinatesBack()
        {
            // The stored latitude 1.0 must be replaced by the queued value.
            Guid id = Create("account", "name", "Contoso", "address1_latitude", 1.0);

            // EntityName is given as "Account", so the entity name is not required in lower case.
            _handler.AddEntityInContext(new EntityInfo { EntityName = "Account", Id = id.ToString(), Latitude = "47.6062", Longitude = "-122.3321" }, _handler.RetrieveEntityMap("account"));
            SaveChangesResultCollection results = _handler.UpdateRecords();

            Assert.False(results.HasError);
            DataRow row = Assert.Single(Records());
            Assert.Equal("47.6062", row["Latitude"]);
            Assert.Equal("-122.3321", row["Longitude"]);
        }

        [Fact]
        public void UpdateRecordsReportsAFailingRecordAndUpdatesTheOthers()
        {
            Dictionary<string, object> map = _handler.RetrieveEntityMap("account");
            Guid id = Create("account", "name", "Contoso");
            Guid missing = Guid.NewGuid();

            _handler.AddEntityInContext(new EntityInfo { EntityName = "account", Id = missing.ToString(), Latitude = "1", Longitude = "2" }, map);
            _handler.AddEntityInContext(new EntityInfo { EntityName = "account", Id = id.ToString(), Latitude = "3", Longitude = "4" }, map);
            SaveChangesResultCollection results = _handler.UpdateRecords();

            Assert.Equal(2, results.Count);
            Assert.Contains(missing.ToString(), results[0].Error.Message);
            Assert.Null(results[1].Error);
            Assert.Equal("3", Assert.Single(Records())["Latitude"]);
        }

        [Fact]
        public void ReadWorkflowsListListsTheEntitysWorkflowsInTheUsersLanguage()
        {
            // The user language defaults to 1033. Geocode (category 0, 1031) is listed, as is
            // Dialog (category 1, 1033). German Dialog (category 1, 1031), the type 2 Definition
            // and contact's workflow are not.
            Guid geocode = Create("workflow", "name", "Geocode", "type", new OptionSetValue(1), "category", new OptionSetValue(0), "primaryentity", "account", "languagecode", 1031);
            Create("workflow", "name", "Definition", "type", new OptionSetValue(2), "category", new OptionSetValue(0), "primaryentity", "account");
            Create("workflow", "name", "Contact Geocode", "type", new OptionSetValue(1), "category", new OptionSetValue(0), "primaryentity", "contact");
            Create("workflow", "name", "Dialog", "type", new OptionSetValue(1), "category", new OptionSetValue(1), "primaryentity", "account", "languagecode", 1033);
            Create("workflow", "name", "German Dialog", "type", new OptionSetValue(1), "category", new OptionSetValue(1), "primaryentity", "account", "languagecode", 1031);

            DataRow[] rows = _handler.ReadWorkflowsList("account").Rows.Cast<DataRow>().ToArray();

            Assert.Equal(new[] { "Geocode", "Dialog" }, rows.Select(row => row["Name"]));
            Assert.Equal(geocode.ToString(), rows[0]["Guid"]);
            Assert.Throws<Exception>(() => _handler.ReadWorkflowsList("contact"));
        }

        [Fact]
        public void ExecuteWFQueuesTheWorkflowForTheRecord()
        {
            Guid account = Create("account", "name", "Contoso");
            Guid workflow = Create("workflow", "name", "Geocode");

            _handler.ExecuteWF(account, workflow);

            Entity job = Assert.Single(_organization.RetrieveMultiple(new QueryExpression("asyncoperation") { ColumnSet = new ColumnSet(true) }).Entities);
            Assert.Equal(workflow, job.GetAttributeValue<EntityReference>("workflowactivationid").Id);
            Assert.Equal(account, job.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            Assert.Throws<Exception>(() => _handler.ExecuteWF(account, Guid.NewGuid()));
        }

        [Fact]
        public void CreateXmlReplacesPageAndCookieAndRefusesADoctype()
        {
            string first = _handler.CreateXml(AccountView, null, 1);
            string second = _handler.CreateXml(first, "<cookie page=\"1\" />", 2);

            XElement fetch = XElement.Parse(second);
            Assert.Equal("2", (string)fetch.Attribute("page"));
            Assert.Equal("<cookie page=\"1\" />", (string)fetch.Attribute("paging-cookie"));
            Assert.Null(XElement.Parse(first).Attribute("paging-cookie"));
            // Input with a DOCTYPE is refused with an Exception whose message starts with
            // "CreateXml".
            Exception error = Assert.Throws<Exception>(() => _handler.CreateXml("<!DOCTYPE fetch [<!ENTITY e 'x'>]><fetch>&e;</fetch>", null, 1));
            Assert.StartsWith("CreateXml", error.Message);
        }
    }
}
