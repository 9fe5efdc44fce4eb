// Stand-in for the CRM host, which can't be had here: an in-memory organization (FakeXrmEasy), the workflow context,
// tracing service and service factory that CRM hands a custom workflow activity, and one call that runs an activity
// through WorkflowInvoker with its inputs and its primary record, as CRM does.
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FakeXrmEasy;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Workflow;

namespace CrmHost
{
    public class Host
    {
        public Host(IEnumerable<Entity> records)
        {
            Context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutor<RetrieveEntityRequest>(new RetrieveEntityExecutor())
                .UseMessages()
                .UseCrud()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
            Context.Initialize(records);
            Service = Context.GetOrganizationService();
        }

        public IXrmFakedContext Context { get; }

        public IOrganizationService Service { get; }

        /// <summary>Where the activities' trace lines go.</summary>
        public TextWriter Trace { get; set; } = TextWriter.Null;

        /// <summary>Runs the activity with its inputs (by argument property name) on its primary record, and returns its
        /// outputs the same way.</summary>
        public IDictionary<string, object> Run(CodeActivity activity, IDictionary<string, object> inputs, EntityReference record)
        {
            var invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(new TracingService(Trace));
            invoker.Extensions.Add(new WorkflowContext(record ?? new EntityReference()));
            invoker.Extensions.Add(new ServiceFactory(Service));
            return invoker.Invoke(inputs);
        }
    }

    public class WorkflowContext : IWorkflowContext
    {
        public WorkflowContext(EntityReference record)
        {
            PrimaryEntityName = record.LogicalName;
            PrimaryEntityId = record.Id;
        }

        public Guid UserId { get; } = Guid.NewGuid();

        public string PrimaryEntityName { get; }

        public Guid PrimaryEntityId { get; }

        public ParameterCollection InputParameters { get; } = new ParameterCollection();

        public Guid OrganizationId { get; } = Guid.NewGuid();

        public string OrganizationName { get; } = "powerpack";
    }

    public class TracingService : ITracingService
    {
        private readonly TextWriter writer;

        public TracingService(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Trace(string format, params object[] args)
        {
            writer.WriteLine(args.Length > 0 ? string.Format(format, args) : format);
        }
    }

    public class ServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService service;

        public ServiceFactory(IOrganizationService service)
        {
            this.service = service;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }
    }

    /// <summary>Answers RetrieveEntityRequest for an entity that the organization holds records of, and fails for one
    /// that it does not.</summary>
    public class RetrieveEntityExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request)
        {
            return request is RetrieveEntityRequest;
        }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            string name = ((RetrieveEntityRequest)request).LogicalName;
            if (!ctx.CreateQuery(name).Any())
            {
                throw FakeOrganizationServiceFaultFactory.New("Could not find an entity with the name " + name);
            }
            var response = new RetrieveEntityResponse();
            response.Results["EntityMetadata"] = new EntityMetadata { LogicalName = name };
            return response;
        }

        public Type GetResponsibleRequestType()
        {
            return typeof(RetrieveEntityRequest);
        }
    }
}
