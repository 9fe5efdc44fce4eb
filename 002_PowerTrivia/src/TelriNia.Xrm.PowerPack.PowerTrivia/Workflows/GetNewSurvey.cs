/*
 * Workflow step that picks a random survey for a lead or contact. It reads the pwr_game value of
 * the lead, or of the contact when no lead is given. Only when that value equals the supplied
 * trivia name does it go on. It then collects the posp_contactid references from trivia survey
 * rows tied to that record and fetches surveys whose posp_triviagame starts with the name. It
 * drops surveys whose reference is in the collected list and returns one of the rest at random.
 * Every other outcome leaves the Survey output null.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows {
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;

    public class GetNewSurvey : CodeActivity {

        [Input("Lead")]
        [ReferenceTarget("lead")]
        [Default(null)]
        public InArgument<EntityReference> InLead { get; set; }

        [Input("Contact")]
        [Default(null)]
        [ReferenceTarget("contact")]
        public InArgument<EntityReference> InContact { get; set; }

        [Input("TriviaName")]
        [Default(null)]
        public InArgument<string> InTriviaName { get; set; }

        [Output("Survey")]
        [ReferenceTarget("posp_survey")]
        public OutArgument<EntityReference> OutSurvey { get; set; }

        protected override void Execute(CodeActivityContext executionContext) {
            var tracingService = executionContext.GetExtension<ITracingService>();
            var context = executionContext.GetExtension<IWorkflowContext>();
            
            if(context != null) {
                tracingService.Trace("PowerTriviaGetNewSurvey Begin");
            }
            // Cleared first so that a name mismatch or an empty pool yields null rather than an
            // unset output.
            OutSurvey.Set(executionContext,null);
            var serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Queries run with the permissions of the user the workflow context reports.
            var service = serviceFactory.CreateOrganizationService(context.UserId);
            if(service != null) {
                tracingService.Trace("Service - Initiating");
            }
            

            // Breadcrumb text grown at each step and prepended to any exception message; a lead
            // run that reached the survey query reads BeginningLeadFound LeadFound Finished
            // ContactsFound Surveys.
            var FailedAt = "Beginning";
            var r = new Random();
            try {


                var id = Guid.NewGuid();
                var entityLogicalName = string.Empty;


                // A supplied lead wins and the contact is ignored; if neither is supplied, entity
                // is null in the else branch, reading Id throws, and the wrapped message starts
                // with BeginningContact.
                if (InLead.Get(executionContext) != null) {
                    FailedAt += "Lead";
                    var entity = InLead.Get(executionContext);
                    id = entity.Id;
                    entityLogicalName = entity.LogicalName;
                    FailedAt += "Found Lead";
                }
                else
                {
                    FailedAt += "Contact";
                    var entity = InContact.Get(executionContext);
                    id = entity.Id;
                    entityLogicalName = entity.LogicalName;
                    FailedAt += "Found Contact";
                }

                var record = service.Retrieve(entityLogicalName, id, new ColumnSet("pwr_game"));
                TriviaHelpers.GetGameRef(record.GetAttributeValue<string>("pwr_game"), service);

                // String equality is ordinal and case-sensitive, so Quiz does not match quiz, and
                // a null trivia name matches only a record whose pwr_game is null.
                if (record.GetAttributeValue<string>("pwr_game") == InTriviaName.Get(executionContext))
                {
                    var FinishedSurveys = new QueryExpression("posp_triviasurvey");
                    FinishedSurveys.ColumnSet = new ColumnSet(new string[] { "posp_triviagameid", "posp_contactid" });
                    var FinishedSurveysFilter = new FilterExpression();
                    // Trivia survey rows are filtered by the id of the lead or contact record
                    // itself.
                    FinishedSurveysFilter.AddCondition("posp_triviagameid", ConditionOperator.Equal, new object[] { record.Id });
                    FinishedSurveys.Criteria.AddFilter(FinishedSurveysFilter);
                    FinishedSurveys.NoLock = true;

                    var FinishedSurveysEntities = service.RetrieveMultiple(FinishedSurveys);

                    var FinishedContacts = new List<EntityReference>();

                    foreach (var item in FinishedSurveysEntities.Entities)
                    {
                        FinishedContacts.Add(item.GetAttributeValue<EntityReference>("posp_contactid"));
                    }

                    FailedAt += "Found Finished Contacts";

                    var Surveys = new QueryExpression("posp_survey");

                    Surveys.ColumnSet = new ColumnSet(new string[] { "posp_triviagame" });
                    var SurveyFilter = new FilterExpression();
                    // BeginsWith means the name Quiz also takes surveys whose trivia game is
                    // Quiz2.
                    SurveyFilter.AddCondition("posp_triviagame", ConditionOperator.BeginsWith, new object[] { InTriviaName.Get(executionContext) });
                    Surveys.Criteria.AddFilter(SurveyFilter);
                    Surveys.NoLock = true;

                    var ResultSurveys = service.RetrieveMultiple(Surveys).Entities;

                    FailedAt += "Found Surveys";

                    // Keeps each survey whose posp_survey reference is not found in the list
                    // collected above.
                    var UnfinishedSurveys = ResultSurveys.Where(c => !FinishedContacts.Contains(new EntityReference("posp_survey", c.Id))).ToList();

                    if (UnfinishedSurveys.Count > 0)
                    {
                        // Next(count) returns 0 to count minus 1, so with three candidates the
                        // index is 0, 1 or 2.
                        EntityReference SelectedSurveyRef = new EntityReference("posp_survey", UnfinishedSurveys[r.Next(UnfinishedSurveys.Count)].Id);

                        if(SelectedSurveyRef != null)
                            OutSurvey.Set(executionContext, SelectedSurveyRef);
                    }
                    else
                        OutSurvey.Set(executionContext, null);
                }
                else
                        OutSurvey.Set(executionContext, null);
            }
            catch (Exception e) {
                // The caught exception's text follows the breadcrumb, so the last step reached
                // appears first.
                throw new Exception(FailedAt + e);
            }
        }
    }
}
