/*
 * Workflow step that outputs, as a string, the ID that the triggering record's "objectid" lookup
 * points to, or the primary record's own ID when that attribute is absent.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;

namespace TelriNia.Xrm.PowerPack.PowerBitly.Workflows
{
    public class getGuid : CodeActivity
    {
        [Output("Guid")]
        public OutArgument<string> Guid { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            try
            {
                #region setup

                //Create the tracing service
                ITracingService tracingService = executionContext.GetExtension<ITracingService>();

                // Create the context
                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                if (context != null)
                {
                    tracingService.Trace("Found context");
                }

                //Create the OrgService.
                IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null)
                {
                    tracingService.Trace("Found org service");
                }

                #endregion


                Entity target = null;
                Guid _guid;
                // When the input parameters carry a Target entity it is used directly; otherwise
                // the primary record is retrieved with all its columns.
                if (context.InputParameters != null && context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    target = (Entity)context.InputParameters["Target"];
                }
                else
                {
                    target = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(true));
                }


                // An objectid attribute, when present in the attribute collection, takes
                // precedence over the primary entity's ID.
                if (target.Attributes.Contains("objectid"))
                {
                    var ae = target.GetAttributeValue<EntityReference>("objectid");
                    _guid = ae.Id;
                }
                else _guid = context.PrimaryEntityId;

                // ToString() gives the default 36-character form: 32 hex digits in groups of
                // 8-4-4-4-12 separated by hyphens.
                Guid.Set(executionContext, _guid.ToString());

            }
            catch (Exception ex)
            {
                // Failures are rethrown as InvalidPluginExecutionException, with the original
                // exception text inside the message.
                throw new InvalidPluginExecutionException(string.Format("Microsoft.Crm.Sdk.Fault.FaultException: {0}", ex));
            }
        }
    }
}
