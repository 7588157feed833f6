// Stand-in for a CRM organization server: a small working replacement of the organization
// service that holds its records in memory. It answers what CRMHandler and the SDK's
// OrganizationServiceContext send (Create, RetrieveMultiple with FetchXML or a QueryExpression,
// and the RetrieveEntity, Update and ExecuteWorkflow requests) the way the server does; the other
// members throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn
{
    public class InMemoryOrganizationService : IOrganizationService
    {
        private const int DefaultPageSize = 5000;

        private readonly List<Entity> _records = new List<Entity>();

        /// <summary>
        /// The object type code of each entity that the organization knows, by logical name.
        /// </summary>
        public Dictionary<string, int> ObjectTypeCodes { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The signed-in user's language, which the eq-userlanguage operator compares with.
        /// </summary>
        public int UserLanguageCode { get; set; } = 1033;

        public Guid Create(Entity entity)
        {
            Entity record = Copy(entity, null);
            if (record.Id == Guid.Empty)
            {
                record.Id = Guid.NewGuid();
            }
            record[record.LogicalName + "id"] = record.Id;
            _records.Add(record);
            return record.Id;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            FetchExpression fetch = query as FetchExpression;
            if (fetch != null)
            {
                return RetrieveFetch(fetch.Query);
            }

            QueryExpression expression = (QueryExpression)query;
            Func<Entity, bool> criteria = QueryFilter(expression.Criteria);
            List<Entity> found = _records
                .Where(record => record.LogicalName == expression.EntityName && criteria(record))
                .Select(record => Copy(record, expression.ColumnSet.AllColumns ? null : expression.ColumnSet.Columns))
                .ToList();
            return new EntityCollection(found) { EntityName = expression.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            RetrieveEntityRequest retrieveEntity = request as RetrieveEntityRequest;
            if (retrieveEntity != null)
            {
                int code;
                if (!ObjectTypeCodes.TryGetValue(retrieveEntity.LogicalName, out code))
                {
                    throw Fault("Could not find an entity with name " + retrieveEntity.LogicalName + ".");
                }
                EntityMetadata metadata = new EntityMetadata { LogicalName = retrieveEntity.LogicalName.ToLowerInvariant() };
                // The SDK lets only the server set the code, so it is set as deserialization would.
                typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)code);
                RetrieveEntityResponse response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = metadata;
                return response;
            }

            UpdateRequest update = request as UpdateRequest;
            if (update != null)
            {
                Entity stored = Find(update.Target.LogicalName, update.Target.Id);
                foreach (KeyValuePair<string, object> attribute in update.Target.Attributes)
                {
                    // Any attribute is stored as given, with no check that the entity has it or of
                    // its type. The server rejects an attribute the entity does not define.
                    stored[attribute.Key] = attribute.Value;
                }
                return new UpdateResponse();
            }

            ExecuteWorkflowRequest runWorkflow = request as ExecuteWorkflowRequest;
            if (runWorkflow != null)
            {
                Find("workflow", runWorkflow.WorkflowId);
                Entity record = _records.FirstOrDefault(stored => stored.Id == runWorkflow.EntityId);
                if (record == null)
                {
                    throw Fault("The record " + runWorkflow.EntityId + " does not exist.");
                }
                // A job record is created and the workflow never runs. On the server the queued
                // workflow then runs asynchronously.
                Entity job = new Entity("asyncoperation");
                job["workflowactivationid"] = new EntityReference("workflow", runWorkflow.WorkflowId);
                job["regardingobjectid"] = new EntityReference(record.LogicalName, record.Id);
                ExecuteWorkflowResponse response = new ExecuteWorkflowResponse();
                response.Results["Id"] = Create(job);
                return response;
            }

            // Every other request throws NotSupportedException here. The server handles many more
            // messages.
            throw new NotSupportedException(request.RequestName);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            // This method and Update, Delete, Associate and Disassociate below throw
            // NotSupportedException. On the server they retrieve, update, delete or relate
            // records.
            throw new NotSupportedException();
        }

        public void Update(Entity entity)
        {
            throw new NotSupportedException();
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        private EntityCollection RetrieveFetch(string fetchXml)
        {
            XElement fetch = XElement.Parse(fetchXml);
            int count = (int?)fetch.Attribute("count") ?? DefaultPageSize;
            int page = (int?)fetch.Attribute("page") ?? 1;
            XElement entity = fetch.Elements().Single();
            if (entity.Name.LocalName != "entity")
            {
                throw UnknownElement(entity);
            }
            string entityName = (string)entity.Attribute("name");

            List<string> columns = new List<string>();
            bool allColumns = false;
            List<Func<Entity, bool>> filters = new List<Func<Entity, bool>>();
            IEnumerable<Entity> found = _records.Where(record => record.LogicalName == entityName);
            IOrderedEnumerable<Entity> ordered = null;
            // Only attribute, all-attributes, filter and order are read here, and link-entity and
            // any other child element faults. The paging-cookie attribute is ignored, so only page
            // and count choose the page, whereas the server also accepts linked entities and uses
            // the cookie.
            foreach (XElement element in entity.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "attribute":
                        columns.Add((string)element.Attribute("name"));
                        break;
                    case "all-attributes":
                        allColumns = true;
                        break;
                    case "filter":
                        filters.Add(FetchFilter(element));
                        break;
                    case "order":
                        string attribute = (string)element.Attribute("attribute");
                        bool descending = (bool?)element.Attribute("descending") ?? false;
                        Func<Entity, object> key = record => Value(record, attribute);
                        ordered = ordered == null
                            ? (descending ? found.OrderByDescending(key, ValueComparer) : found.OrderBy(key, ValueComparer))
                            : (descending ? ordered.ThenByDescending(key, ValueComparer) : ordered.ThenBy(key, ValueComparer));
                        break;
                    default:
                        throw UnknownElement(element);
                }
            }

            List<Entity> matched = (ordered ?? found).Where(record => filters.All(filter => filter(record))).ToList();
            List<Entity> onPage = matched.Skip((page - 1) * count).Take(count)
                .Select(record => Copy(record, allColumns ? null : columns)).ToList();
            EntityCollection result = new EntityCollection(onPage) { EntityName = entityName, MoreRecords = matched.Count > page * count };
            if (onPage.Count > 0)
            {
                result.PagingCookie = string.Format("<cookie page=\"{0}\"><{1}id last=\"{2:B}\" first=\"{3:B}\" /></cookie>",
                    page, entityName, onPage[onPage.Count - 1].Id, onPage[0].Id);
            }
            return result;
        }

        private Func<Entity, bool> FetchFilter(XElement filter)
        {
            bool any = (string)filter.Attribute("type") == "or";
            List<Func<Entity, bool>> parts = new List<Func<Entity, bool>>();
            foreach (XElement element in filter.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "filter":
                        parts.Add(FetchFilter(element));
                        break;
                    case "condition":
                        parts.Add(FetchCondition(element));
                        break;
                    default:
                        throw UnknownElement(element);
                }
            }
            return record => any ? parts.Any(part => part(record)) : parts.All(part => part(record));
        }

        private Func<Entity, bool> FetchCondition(XElement condition)
        {
            string attribute = (string)condition.Attribute("attribute");
            string value = (string)condition.Attribute("value");
            string conditionOperator = (string)condition.Attribute("operator");
            switch (conditionOperator)
            {
                case "eq":
                    return record => Matches(Value(record, attribute), value);
                case "null":
                    return record => Value(record, attribute) == null;
                case "eq-userlanguage":
                    return record => Matches(Value(record, attribute), UserLanguageCode);
                // Only eq, null and eq-userlanguage are accepted. The server supports many more
                // operators, such as ne, like or in.
                default:
                    throw Fault("The condition operator '" + conditionOperator + "' is not valid.");
            }
        }

        private Func<Entity, bool> QueryFilter(FilterExpression filter)
        {
            List<Func<Entity, bool>> parts = filter.Filters.Select(QueryFilter).ToList();
            foreach (ConditionExpression condition in filter.Conditions)
            {
                // Only Equal conditions are supported. The QueryExpression's Orders, PageInfo and
                // LinkEntities are ignored, so results come in insertion order and unpaged, unlike
                // on the server.
                if (condition.Operator != ConditionOperator.Equal)
                {
                    throw Fault("The condition operator '" + condition.Operator + "' is not supported.");
                }
                parts.Add(record => Matches(Value(record, condition.AttributeName), condition.Values[0]));
            }
            return record => filter.FilterOperator == LogicalOperator.Or ? parts.Any(part => part(record)) : parts.All(part => part(record));
        }

        /// <summary>
        /// Compares a stored value with a query's value as the server does: an option set by its
        /// number, a reference by its id, text without regard to case, and an entity's logical name
        /// also by that entity's object type code.
        /// </summary>
        private bool Matches(object stored, object wanted)
        {
            if (stored == null || wanted == null)
            {
                return false;
            }
            string text = Convert.ToString(wanted, CultureInfo.InvariantCulture);
            Guid id;
            int code;
            decimal number;
            if (stored is OptionSetValue)
            {
                stored = ((OptionSetValue)stored).Value;
            }
            else if (stored is EntityReference)
            {
                return Guid.TryParse(text, out id) && id == ((EntityReference)stored).Id;
            }
            else if (stored is string)
            {
                return string.Equals((string)stored, text, StringComparison.OrdinalIgnoreCase)
                    || (ObjectTypeCodes.TryGetValue((string)stored, out code) && text == code.ToString(CultureInfo.InvariantCulture));
            }
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && Convert.ToDecimal(stored, CultureInfo.InvariantCulture) == number;
        }

        private static readonly Comparer<object> ValueComparer = Comparer<object>.Create((left, right) =>
            left == null || right == null ? (left == null ? 0 : 1) - (right == null ? 0 : 1)
            : left is string ? string.Compare((string)left, (string)right, StringComparison.OrdinalIgnoreCase)
            : ((IComparable)left).CompareTo(right));

        private static object Value(Entity record, string attribute)
        {
            return record.Contains(attribute) ? record[attribute] : null;
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record = _records.FirstOrDefault(stored => stored.LogicalName == entityName && stored.Id == id);
            if (record == null)
            {
                throw Fault(entityName + " With Id = " + id + " Does Not Exist");
            }
            return record;
        }

        private static Entity Copy(Entity source, ICollection<string> columns)
        {
            Entity copy = new Entity(source.LogicalName) { Id = source.Id };
            foreach (KeyValuePair<string, object> attribute in source.Attributes)
            {
                if (columns == null || columns.Contains(attribute.Key) || attribute.Key == source.LogicalName + "id")
                {
                    copy[attribute.Key] = attribute.Value;
                    if (source.FormattedValues.Contains(attribute.Key))
                    {
                        copy.FormattedValues[attribute.Key] = source.FormattedValues[attribute.Key];
                    }
                }
            }
            return copy;
        }

        private static FaultException<OrganizationServiceFault> UnknownElement(XElement element)
        {
            return Fault("The element '" + element.Name.LocalName + "' is not valid in this query.");
        }

        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }
    }
}
