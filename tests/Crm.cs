/*
 * Builds test records with fresh ids from name-value pairs, and runs a workflow activity through
 * the Host, turning input tuples into the dictionary the host takes.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;

namespace PowerPack.Tests
{
    /// <summary>Makes records and runs an activity through the host's part, inputs keyed by argument property name.</summary>
    internal static class Crm
    {
        public static Entity Rec(string entity, params (string Name, object Value)[] attributes)
        {
            // A new random id for each record keeps two records made with the same attributes
            // distinct when one host is given both.
            var record = new Entity(entity, Guid.NewGuid());
            foreach (var attribute in attributes)
            {
                record[attribute.Name] = attribute.Value;
            }
            return record;
        }

        public static IDictionary<string, object> Run(this Host host, CodeActivity activity, EntityReference record, params (string Name, object Value)[] inputs)
        {
            // ToDictionary throws on a repeated name, so each input may be given only once per
            // run.
            return host.Run(activity, inputs.ToDictionary(i => i.Name, i => i.Value), record);
        }
    }
}
