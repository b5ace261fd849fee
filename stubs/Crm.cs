// Stand-in for Dynamics CRM, the host program that loads the plug-ins: a plain in-memory organization service
// holding the records, and the host's part of a step (creating the plug-in, handing it its context and services).
// It has only what the plug-ins call; the rest throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class CrmHost : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        public readonly OrganizationService Organization = new OrganizationService();
        private IPluginExecutionContext context;

        // As CRM runs a step: the plug-in is created with the step's configuration where it takes one.
        public void Execute(Type pluginType, string unsecureConfig, IPluginExecutionContext context)
        {
            var configured = pluginType.GetConstructor(new[] { typeof(string), typeof(string) });
            // The two-string constructor gets null as its secure configuration in this stub,
            // whereas CRM passes the step's secure configuration there.
            var plugin = (IPlugin)(configured != null ? configured.Invoke(new object[] { unsecureConfig, null }) : Activator.CreateInstance(pluginType));
            this.context = context;
            plugin.Execute(this);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return context;
            if (serviceType == typeof(ITracingService) || serviceType == typeof(IOrganizationServiceFactory))
                return this;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // This stub ignores userId and hands back one shared service with no security checks,
            // whereas in CRM the service acts as the given user, or as the system user when the
            // argument is null.
            return Organization;
        }

        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    public class OrganizationService : IOrganizationService
    {
        public readonly Dictionary<Guid, Entity> Records = new Dictionary<Guid, Entity>();
        public readonly List<Guid> Written = new List<Guid>();

        public Guid Create(Entity entity)
        {
            var record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            Write(record, entity);
            record[record.LogicalName + "id"] = record.Id;
            Records.Add(record.Id, record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Write(Find(entity.LogicalName, entity.Id), entity);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled: a QueryByAttribute or FetchExpression fails this
            // cast with InvalidCastException, though CRM accepts both.
            var expression = (QueryExpression)query;
            var result = new EntityCollection { EntityName = expression.EntityName };
            foreach (var record in Records.Values)
                if (record.LogicalName == expression.EntityName && Matches(record, expression.Criteria))
                    result.Entities.Add(Project(record, expression.ColumnSet));
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var send = request as SendEmailRequest;
            if (send == null)
                throw new NotSupportedException(request.RequestName);
            Write(Find("email", send.EmailId), new Entity("email") { ["statuscode"] = new OptionSetValue(3) }); // 3: Sent
            return new SendEmailResponse();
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

        private void Write(Entity record, Entity changes)
        {
            foreach (var attribute in changes.Attributes)
                record[attribute.Key] = attribute.Value;
            Written.Add(record.Id);
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record;
            if (Records.TryGetValue(id, out record) && record.LogicalName == entityName)
                return record;
            string message = entityName + " With Id = " + id + " Does Not Exist";
            throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
        }

        // The primary id attribute always comes back, as in CRM.
        private static Entity Project(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == record.LogicalName + "id")
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(condition => Matches(record, condition))
                .Concat(filter.Filters.Select(inner => Matches(record, inner))).ToList();
            if (results.Count == 0)
                return true;
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(r => r) : results.All(r => r);
        }

        // A Guid and its string form compare equal, as in CRM.
        private static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null;
            // This stub supports only Equal and NotNull and throws on every other operator, all of
            // which CRM evaluates.
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return value != null && string.Equals(Convert.ToString(value), Convert.ToString(condition.Values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    throw new NotSupportedException(condition.Operator.ToString());
            }
        }
    }
}
