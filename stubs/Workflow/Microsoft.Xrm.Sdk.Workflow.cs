// Stand-in for Microsoft.Xrm.Sdk.Workflow, CRM's workflow SDK assembly (not served for .NET): the attributes that describe
// an activity's arguments, and the workflow context that CRM hands each activity.
using System;

namespace Microsoft.Xrm.Sdk.Workflow
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
        public InputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputAttribute : Attribute
    {
        public OutputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DefaultAttribute : Attribute
    {
        public DefaultAttribute(string value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReferenceTargetAttribute : Attribute
    {
        public ReferenceTargetAttribute(string entityName)
        {
        }
    }

    public interface IWorkflowContext
    {
        Guid UserId { get; }

        string PrimaryEntityName { get; }

        Guid PrimaryEntityId { get; }

        ParameterCollection InputParameters { get; }

        Guid OrganizationId { get; }

        string OrganizationName { get; }
    }
}
