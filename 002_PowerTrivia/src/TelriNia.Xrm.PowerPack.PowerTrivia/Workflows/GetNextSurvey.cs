/*
 * Chooses at random a trivia survey that a lead or contact has not yet answered and returns it
 * through the Survey output. It resolves the player record, collects the answer references from
 * every response regarding that record, and loads all surveys whose name starts with the
 * TriviaName input. Surveys whose reference matches a collected answer are dropped, and one of the
 * rest is picked at random. The output is null when nothing is left. A debug string records
 * progress and is prefixed to the message of any exception rethrown.
 */
#pragma warning disable 1591

using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows {
    
    
    public partial class GetNextSurvey : CodeActivity {
        
        /// <summary>
        /// Backing fields for the workflow arguments, filled by the platform through the public
        /// properties below.
        /// </summary>
        private InArgument<EntityReference> lead;
        private InArgument<EntityReference> contact;
        private InArgument<string> triviaName;
        private OutArgument<EntityReference> survey;
        
        /// <summary>
        /// Input parameter for: Lead
        /// </summary>
        [global::Microsoft.Xrm.Sdk.Workflow.InputAttribute("Lead")]
        [global::Microsoft.Xrm.Sdk.Workflow.ReferenceTargetAttribute("lead")]
        [global::Microsoft.Xrm.Sdk.Workflow.DefaultAttribute(null)]
        public InArgument<global::Microsoft.Xrm.Sdk.EntityReference> InLead {
            get {
                return this.lead;
            }
            set {
                this.lead = value;
            }
        }
        
        /// <summary>
        /// Input parameter for: Contact
        /// </summary>
        [global::Microsoft.Xrm.Sdk.Workflow.InputAttribute("Contact")]
        [global::Microsoft.Xrm.Sdk.Workflow.ReferenceTargetAttribute("contact")]
        [global::Microsoft.Xrm.Sdk.Workflow.DefaultAttribute(null)]
        public InArgument<global::Microsoft.Xrm.Sdk.EntityReference> InContact {
            get {
                return this.contact;
            }
            set {
                this.contact = value;
            }
        }
        
        /// <summary>
        /// Input parameter for: TriviaName
        /// </summary>
        [global::Microsoft.Xrm.Sdk.Workflow.InputAttribute("TriviaName")]
        [global::Microsoft.Xrm.Sdk.Workflow.DefaultAttribute(null)]
        public InArgument<string> InTriviaName {
            get {
                return this.triviaName;
            }
            set {
                this.triviaName = value;
            }
        }
        
        /// <summary>
        /// Output parameter for: Survey
        /// </summary>
        [global::Microsoft.Xrm.Sdk.Workflow.OutputAttribute("Survey")]
        [global::Microsoft.Xrm.Sdk.Workflow.ReferenceTargetAttribute("posp_survey")]
        [global::Microsoft.Xrm.Sdk.Workflow.DefaultAttribute(null)]
        public OutArgument<global::Microsoft.Xrm.Sdk.EntityReference> OutSurvey {
            get {
                return this.survey;
            }
            set {
                this.survey = value;
            }
        }
        
        /// <summary>
        /// Executes the workflow activity.
        /// </summary>
        /// <param name="executionContext">The execution context.</param>
        protected override void Execute(CodeActivityContext executionContext) {
            // Create a tracing service.
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if ((context != null)) {
                tracingService.Trace("Starting Execution");
            }
            // Clearing the output first means a run that ends without a match still leaves a
            // defined null value.
            OutSurvey.Set(executionContext, null);
            // Create organization service
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Runs as the workflow's user, so both queries return only records that user can read.
            IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);
            if ((orgService != null)) {
                tracingService.Trace("Organization Service Created");
            }
            // Breadcrumb text appended at each stage and prefixed to any rethrown exception,
            // showing how far execution got.
            string debug = "";
            // A new generator per run, used only for the final random pick.
            global::System.Random rnd = new global::System.Random();
            try {
                // Always overwritten by one of the two branches below before it is used.
                global::System.Guid regardingId = global::System.Guid.NewGuid();
                string regardingEntityName = string.Empty;
                // The lead wins when both inputs are set.
                if ((InLead.Get(executionContext) != null)) {
                    debug = (debug + "Entering Lead Updates");
                    EntityReference myLead = InLead.Get(executionContext);
                    regardingId = myLead.Id;
                    regardingEntityName = myLead.LogicalName;
                    debug = (debug + " - Entity Set");
                }
                else {
                    debug = (debug + ("Entering Lead Updates" + " - Contact Update"));
                    // The contact is read without a null check, so callers must supply at least
                    // one of the two inputs; otherwise reading Id fails and the catch rethrows it
                    // with the debug prefix.
                    EntityReference myContact = InContact.Get(executionContext);
                    regardingId = myContact.Id;
                    regardingEntityName = myContact.LogicalName;
                    debug = (debug + ("Entity set" + " - Contact in Progress"));
                }
                // Confirms the record exists and fetches the column whose value is passed as a
                // string to GetGameRef.
                var responseRecord = orgService.Retrieve(regardingEntityName, regardingId, new ColumnSet(TriviaRegardingObjectType.PrimaryIdAttribute));
                var game = TriviaHelpers.GetGameRef(responseRecord.GetAttributeValue<string>(TriviaRegardingObjectType.PrimaryIdAttribute),orgService);
                
                // Lookup Completed Surveys
                var prgs = new QueryExpression(TriviaResponseEntityType.EntityLogicalName);
                prgs.ColumnSet = new ColumnSet(TriviaResponseRegarding.LogicalName, TriviaResponseAnswer.LogicalName);
                var prgsFilter = new FilterExpression(LogicalOperator.And);
                prgsFilter.AddCondition(TriviaResponseRegarding.LogicalName, ConditionOperator.Equal, responseRecord.Id);
                prgs.Criteria.AddFilter(prgsFilter);
                prgs.NoLock = true;
                var progresses = orgService.RetrieveMultiple(prgs);
                List<EntityReference> completedSurveyRefs = new List<EntityReference>();
                foreach (Entity progress in progresses.Entities)
                {
                    // A response with no answer adds a null entry, which matches no survey
                    // reference.
                    completedSurveyRefs.Add(progress.GetAttributeValue<EntityReference>(TriviaResponseAnswer.LogicalName));
                }

                // Search For Next Uncompleted Survey
                debug = (debug + "Starting Query");
                var query = new QueryExpression(TriviaSurveyRegardingLogicalName);
                query.ColumnSet = new ColumnSet(TriviaSurveyRegardingName);
                var triviaFilter = new FilterExpression(LogicalOperator.And);
                // Prefix match: a TriviaName of "Quiz" selects surveys named "Quiz 1" and "Quiz
                // Final". A null input is passed unchanged into the condition.
                triviaFilter.AddCondition(TriviaSurveyRegardingName, ConditionOperator.BeginsWith, InTriviaName.Get(executionContext));
                query.Criteria.AddFilter(triviaFilter);
                query.NoLock = true;

                var triviaSurveys = orgService.RetrieveMultiple(query).Entities;
                debug = (debug + "Starting LINQ");

                // Contains uses EntityReference equality, comparing each survey's logical name and
                // id with the collected answer references.
                var uncompletedSurveys = triviaSurveys.Where(x => !completedSurveyRefs.Contains(new EntityReference(TriviaSurveyRegardingLogicalName, x.Id))).ToList();

                // Picks uniformly among the remaining surveys. An empty list gives null instead of
                // calling rnd.Next(0).
                EntityReference outSurvey = uncompletedSurveys.Count > 0 ? new EntityReference(TriviaSurveyRegardingLogicalName, uncompletedSurveys[rnd.Next(uncompletedSurveys.Count)].Id) : null;
                

                if (outSurvey != null) {
                    OutSurvey.Set(executionContext, outSurvey);
                }
                else {
                    OutSurvey.Set(executionContext, null);
                };
            }
            catch (global::System.Exception ex) {
                // The debug prefix runs into the exception text. Example: a contact run failing in
                // the survey query gives "Entering Lead Updates - Contact UpdateEntity set -
                // Contact in ProgressStarting Query" followed by the exception details.
                throw new global::System.Exception(debug + ex);
            }
        }
    }
}
#pragma warning restore 1591
