// The library's example: CRMHandler against the in-memory CRM stand-in (stubs/CrmStandIn), which
// it fills with an entity map, a view, two accounts, a workflow and the map key, then makes the
// calls in the order a caller would. The coordinates stand for what a geocoder would return.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Xrm.Sdk;

namespace Solralia.Maplytics.BatchGeocoding.Example
{
    internal static class Program
    {
        private const string AccountView = "<fetch version='1.0' mapping='logical'><entity name='account'><all-attributes />"
            + "<order attribute='name' /><filter><condition attribute='statecode' operator='eq' value='0' /></filter></entity></fetch>";

        private static readonly Dictionary<string, double[]> Geocoder = new Dictionary<string, double[]>
        {
            { "Redmond", new[] { 47.674, -122.1215 } },
            { "New York", new[] { 40.7484, -73.9857 } }
        };

        private static void Main()
        {
            InMemoryOrganizationService organization = new InMemoryOrganizationService();
            organization.ObjectTypeCodes["account"] = 1;
            CRMHandler handler = new CRMHandler { Service = organization };

            // The entity map record pairs each ikl_ field with the account field that holds that
            // part of the address. The latitude and longitude pairs name the fields that receive
            // the coordinates.
            Create(organization, "ikl_entitymap", "ikl_entityname", "account", "ikl_title", "name", "ikl_address_line1", "address1_line1",
                "ikl_address_line2", "address1_line2", "ikl_address_line3", "address1_line3", "ikl_city", "address1_city",
                "ikl_state", "address1_stateorprovince", "ikl_county", "address1_county", "ikl_country", "address1_country",
                "ikl_zipcode", "address1_postalcode", "ikl_latitude", "address1_latitude", "ikl_longitude", "address1_longitude");
            Create(organization, "savedquery", "name", "Active Accounts", "returnedtypecode", "account", "querytype", SavedQueryQueryType.MainApplicationView, "fetchxml", AccountView);
            Create(organization, "account", "name", "Contoso", "address1_line1", "1 Microsoft Way", "address1_city", "Redmond",
                "address1_stateorprovince", "WA", "address1_postalcode", 98052, "address1_country", "USA", "statecode", new OptionSetValue(0));
            Create(organization, "account", "name", "Fabrikam", "address1_line1", "350 Fifth Avenue", "address1_city", "New York",
                "address1_stateorprovince", "NY", "address1_postalcode", 10118, "address1_country", "USA", "statecode", new OptionSetValue(0));
            Create(organization, "workflow", "name", "Geocode Account", "type", new OptionSetValue(1), "category", new OptionSetValue(0), "primaryentity", "account");
            Create(organization, "ikl_mapconfigurationdetails", "ikl_productname", "Maplytics", "ikl_mapcredentials", "example-map-key");

            Console.WriteLine("Entities with a field map: " + string.Join(", ", handler.RetrieveEntityName().Keys));

            Dictionary<string, object> map = handler.RetrieveEntityMap("account");
            Console.WriteLine("Field map of account: " + string.Join(", ", map.Select(field => field.Key + "=" + field.Value)));

            List<ViewsInfo> views = handler.RetrieveViews("account");
            Console.WriteLine("Views of account: " + string.Join(", ", views.Select(view => view.Name)));

            Console.WriteLine("Map key: " + handler.RetrieveBingMapKey());

            // views[0] is the first listed view, the only one created here. An entity with no
            // listed views would make this index throw.
            DataTable records = handler.RetrieveRecords(map, views[0].FetchXML);
            Print("Records of " + views[0].Name + ":", records);

            foreach (DataRow row in records.Rows)
            {
                // The table's City column holds the mapped city text. That text must be a key of
                // Geocoder.
                double[] point = Geocoder[(string)row["City"]];
                // Coordinates go in as text made by double.ToString(), which uses the current
                // culture. Id is the row's Guid column, the record id as text.
                handler.AddEntityInContext(new EntityInfo { EntityName = "account", Id = (string)row["Guid"], Latitude = point[0].ToString(), Longitude = point[1].ToString() }, map);
            }
            // The queued changes are sent together. Each result has a null Error when its record
            // was written and a filled Error when it failed.
            SaveChangesResultCollection results = handler.UpdateRecords();
            Console.WriteLine("Coordinates written: " + results.Count(result => result.Error == null) + " of " + results.Count);
            // The same view is read again, so the printed Latitude and Longitude now show the
            // values written above.
            Print("Records after geocoding:", handler.RetrieveRecords(map, views[0].FetchXML));

            // In the tests this call throws a plain Exception for an entity that fails there. Here
            // it succeeds because the account workflow and the account object type code are both
            // set up above.
            Print("Workflows of account:", handler.ReadWorkflowsList("account"));
        }

        /// <summary>
        /// Arguments alternate attribute name, then value. An odd count throws
        /// IndexOutOfRangeException at attributes[i + 1], and a name that is not a string fails the
        /// cast.
        /// </summary>
        private static void Create(InMemoryOrganizationService organization, string entityName, params object[] attributes)
        {
            Entity record = new Entity(entityName);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                record[(string)attributes[i]] = attributes[i + 1];
            }
            organization.Create(record);
        }

        /// <summary>
        /// Prints the column names as a header, then each row's values in column order, separated
        /// by " | ".
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title);
            Console.WriteLine("  " + string.Join(" | ", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            }
        }
    }
}
