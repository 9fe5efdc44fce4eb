/*
 * Workflow step that strips web addresses from a text value. Every substring matching the URL
 * pattern is replaced by nothing, and the remaining text is written to CleanedField.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerBitly.Workflows
{
    public class Clean : CodeActivity
    {
        [Input("FieldToClean")]
        public InArgument<string> FieldtoClean { get; set; }

        [Default("")]
        [Output("CleanedField")]
        public OutArgument<string> CleanedField { get; set; }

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

                string fieldValue = FieldtoClean.Get(executionContext);
                var fieldToReturn = Regex.Replace(fieldValue, @"(http|https|ftp)\://([a-zA-Z0-9\.\-]+(\:[a-zA-Z0-9\.&amp;%\$\-]+)*@)*(((25[0-5]|2[0-4][0-9]|[0-2]?[0-9]?[0-9])\.){3}(25[0-5]|2[0-4][0-9]|[0-2]?[0-9]?[0-9])|([a-zA-Z0-9\-]+\.)*[a-zA-Z0-9\-]+\.(com|edu|gov|int|mil|net|org|biz|arpa|info|name|pro|aero|coop|museum|[a-zA-Z]{2}))(\:[0-9]+)*(/($|[a-zA-Z0-9\.\,\?\'\\\+&amp;%\$#\=~_\-]+))*", "");
                CleanedField.Set(executionContext, fieldToReturn);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Microsoft.Crm.Sdk.Fault.FaultException: {0}", ex));
            }
        }
    }
}
