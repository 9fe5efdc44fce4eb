// Does the CRM host's part from the command line: loads an organization's records, runs one activity of either part on
// them with its inputs and primary record, and prints the activity's outputs.
//   dotnet run --project example -- DATA.json ACTIVITY [Name=value ...]
using System;
using System.Activities;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.PowerBitly.Workflows;
using TelriNia.Xrm.PowerPack.PowerTrivia.Workflows;

namespace PowerPack.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both the data file and the activity name are required, and a missing one exits with
            // 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DATA.json ACTIVITY [Name=value ...]");
                return 1;
            }
            try
            {
                // Trace lines go to standard error, so standard output holds only the printed
                // outputs.
                var host = new Host(LoadRecords(args[0])) { Trace = Console.Error };
                // The activity is looked up by simple type name across both assemblies. Only
                // CodeActivity subclasses count, and the first match wins.
                Type type = new[] { typeof(Bitly).Assembly, typeof(TriviaHelpers).Assembly }.SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => t.Name == args[1] && typeof(CodeActivity).IsAssignableFrom(t))
                    ?? throw new ArgumentException("No activity named " + args[1]);
                var inputs = new Dictionary<string, object>();
                EntityReference record = null;
                foreach (string arg in args.Skip(2))
                {
                    // The argument splits at its first '=', so "Url=a=b" gives name Url and value
                    // "a=b". With no '=', split is -1, so the name is empty and no input matches
                    // it.
                    int split = arg.IndexOf('=');
                    string name = arg.Substring(0, Math.Max(split, 0));
                    string value = arg.Substring(split + 1);
                    // Record is reserved for the primary record rather than an input, and a later
                    // Record argument replaces an earlier one.
                    if (name == "Record")
                    {
                        record = ParseReference(value);
                        continue;
                    }
                    // Inputs are matched by their Input attribute name but stored under the
                    // property name, because the invoker assigns values by property name.
                    PropertyInfo input = type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<InputAttribute>()?.Name == name)
                        ?? throw new ArgumentException("No input named " + name);
                    // Reference inputs are parsed from "entity:guid". Any other input stays a
                    // string, so under Argument.Get a non-string input gets its type's default.
                    inputs[input.Name] = input.PropertyType == typeof(InArgument<EntityReference>) ? ParseReference(value) : value;
                }
                // Activator needs a public parameterless constructor here.
                IDictionary<string, object> outputs = host.Run((CodeActivity)Activator.CreateInstance(type), inputs, record);
                foreach (PropertyInfo property in type.GetProperties())
                {
                    OutputAttribute output = property.GetCustomAttribute<OutputAttribute>();
                    if (output != null)
                    {
                        object value = outputs[property.Name];
                        // References print as "entity:id", and other values print in the invariant
                        // culture.
                        Console.WriteLine(output.Name + ": " + (value is EntityReference reference
                            ? reference.LogicalName + ":" + reference.Id
                            : Convert.ToString(value, CultureInfo.InvariantCulture)));
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static EntityReference ParseReference(string value)
        {
            // The split is at the last colon, because the GUID part has none. A value with no
            // colon makes Substring throw, and Main catches it.
            int split = value.LastIndexOf(':');
            return new EntityReference(value.Substring(0, split), Guid.Parse(value.Substring(split + 1)));
        }

        /// <summary>Reads a JSON array of records: "entity", "id", and one member per attribute.</summary>
        private static IEnumerable<Entity> LoadRecords(string path)
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // The records are collected into a list before the JsonDocument is disposed, because
            // its elements are unusable after that.
            var records = new List<Entity>();
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                var entity = new Entity(item.GetProperty("entity").GetString(), item.GetProperty("id").GetGuid());
                // Every member other than entity and id becomes an attribute of the record.
                foreach (JsonProperty attribute in item.EnumerateObject().Where(a => a.Name != "entity" && a.Name != "id"))
                {
                    entity[attribute.Name] = ToValue(attribute.Value);
                }
                records.Add(entity);
            }
            return records;
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    string text = value.GetString();
                    // A string that begins like "2015-03-01T10:00" becomes a DateTime, and one
                    // with an offset or Z is converted to UTC. "2015-03-01" alone stays a string.
                    return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}")
                        ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                        : text;
                case JsonValueKind.Number:
                    // Only whole numbers in Int32 range load. Fractions or larger values make
                    // GetInt32 throw.
                    return value.GetInt32();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Object:
                    // An object member is read as a reference with its own entity and id.
                    return new EntityReference(value.GetProperty("entity").GetString(), value.GetProperty("id").GetGuid());
                default:
                    return null;
            }
        }
    }
}
