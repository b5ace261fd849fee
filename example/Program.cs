// Does CRM's part for one plug-in step: loads the organization's records into the CRM stand-in,
// creates the plug-in with the step's configuration, runs it, and prints what it left.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;
using Stubs;

namespace Example
{
    /// <summary>
    /// One CRM record as read from the step file; every attribute value arrives as a string, so
    /// ToEntity stores strings, never EntityReference or OptionSetValue values.
    /// </summary>
    public class Record
    {
        public string LogicalName { get; set; }
        public Guid Id { get; set; }
        public Dictionary<string, string> Attributes { get; set; }

        public Entity ToEntity()
        {
            var entity = new Entity(LogicalName, Id);
            foreach (var attribute in Attributes)
                entity[attribute.Key] = attribute.Value;
            return entity;
        }
    }

    public class Step
    {
        public string Plugin { get; set; }
        public string UnsecureConfig { get; set; }
        public string MessageName { get; set; }
        public Guid UserId { get; set; }
        public Record Target { get; set; }
        public Dictionary<string, string> OutputParameters { get; set; }
        public List<Record> Records { get; set; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // UseSimpleDictionaryFormat lets the dictionaries be written as plain JSON objects,
            // such as {"name": "value"}, rather than arrays of key/value pairs.
            var serializer = new DataContractJsonSerializer(typeof(Step), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            Step step;
            // The first argument must be the step file's path; with no argument, indexing args
            // throws before anything runs.
            using (var file = File.OpenRead(args[0]))
                step = (Step)serializer.ReadObject(file);

            var host = new CrmHost();
            // Records may be omitted. Each one goes through Create, which assigns a new id when
            // the id is empty and adds the primary id attribute, so two records with the same id
            // make Create throw.
            foreach (var record in step.Records ?? new List<Record>())
                host.Organization.Create(record.ToEntity());
            // Loading the records also logged them as written; clearing that log here means the
            // final report lists only what the plug-in itself wrote.
            host.Organization.Written.Clear();

            var context = new RemoteExecutionContext { MessageName = step.MessageName, UserId = step.UserId, InitiatingUserId = step.UserId };
            // A Target with attributes becomes an Entity, as for a create or update; without
            // attributes it becomes an EntityReference holding only its name and id. Target itself
            // must be present.
            context.InputParameters["Target"] = step.Target.Attributes != null ? step.Target.ToEntity() : (object)new EntityReference(step.Target.LogicalName, step.Target.Id);
            foreach (var parameter in step.OutputParameters ?? new Dictionary<string, string>())
                context.OutputParameters[parameter.Key] = parameter.Value;

            int exitCode = 0;
            try
            {
                // The plug-in type is looked up by full name in the assembly holding
                // LicenseCustomerPortal.JSONLicense; passing true makes an unknown name throw
                // instead of returning null.
                host.Execute(typeof(LicenseCustomerPortal.JSONLicense).Assembly.GetType(step.Plugin, true), step.UnsecureConfig, context);
            }
            catch (InvalidPluginExecutionException e)
            {
                // Only this exception type is caught and turned into exit code 1, while any other
                // exception ends the run; the report below is still printed after this one.
                Console.WriteLine("InvalidPluginExecutionException: " + e.Message);
                exitCode = 1;
            }

            Console.WriteLine("OutputParameters:");
            foreach (var parameter in context.OutputParameters)
                Console.WriteLine("  " + parameter.Key + " = " + parameter.Value);
            Console.WriteLine("Records created or changed:");
            // Written holds one id per write, so Distinct prints each record once, in the order of
            // its first write.
            foreach (Guid id in host.Organization.Written.Distinct())
            {
                Entity record = host.Organization.Records[id];
                Console.WriteLine("  " + record.LogicalName + " " + id);
                foreach (var attribute in record.Attributes)
                    Console.WriteLine("    " + attribute.Key + ": " + Show(attribute.Value));
            }
            return exitCode;
        }

        /// <summary>
        /// Formats an attribute value for the report: a reference gives its logical name and id, a
        /// sequence of entities gives each one's partyid joined with "; ", an option set gives its
        /// number, and anything else uses Convert.ToString.
        /// </summary>
        private static string Show(object value)
        {
            var reference = value as EntityReference;
            if (reference != null)
                return reference.LogicalName + " " + reference.Id;
            var parties = value as IEnumerable<Entity>;
            if (parties != null)
                return string.Join("; ", parties.Select(party => Show(party["partyid"])));
            var option = value as OptionSetValue;
            if (option != null)
                return option.Value.ToString();
            return Convert.ToString(value);
        }
    }
}
