/*
 * A workflow step that reads the current record's potrv_boardsessionoption lookup and, when it
 * points to a lead or contact, reports that player as playing the game named in the input. If the
 * player's pwr_game differs from that name, the step resets the player's answer counters, stores
 * the game and phone number, saves the record and flags the player field as updated. If the game
 * already matches, it looks for survey activities tied to the player with no answer and returns
 * the first one. Any other lookup, including none, sets all boolean outputs to false.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.Linq;
    
    public class CheckPhoneNumberPlaying : CodeActivity
    {
        #region Input Parameters
        [Input("PhoneNumber")]
        public InArgument<string> InPhoneNumber
        {
            get; set;
        }

        [Input("GameName")]
        public InArgument<string> GameName
        {
            get; set;
        }
        #endregion

        #region Output Parameters
        [Output("IsPlaying")]
        public OutArgument<bool> OutIsPlaying
        {
            get; set;
        }

        [Output("UpdatePlayerField")]
        public OutArgument<bool> OutUpdatePlayerField
        {
            get; set;
        }
        
        [Output("isLead")]
        public OutArgument<bool> isLead
        {
            get; set;
        }
        
        [Output("Lead")]
        [ReferenceTarget("lead")]
        public OutArgument<EntityReference> OutLead
        {
            get; set;
        }
        
        [ReferenceTarget("contact")]
        [Output("Contact")]
        public OutArgument<EntityReference> OutContact
        {
            get; set;
        }
        
        [Output("HasUnansweredSurvey")]
        public OutArgument<bool> OutHasUnasnweredSurvey
        {
            get; set;
        }
        
        [ReferenceTarget("posp_surveyactivity")]
        [Output("UnansweredSurvey")]
        public OutArgument<EntityReference> OutUnansweredSurvey
        {
            get; set;
        }
        
        #endregion
        /// <summary>
        /// The outputs set depend on the branch taken, so workflow steps reading OutLead,
        /// OutContact or OutUnansweredSurvey should check isLead or OutHasUnasnweredSurvey first.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            try
            {
                var tracer = executionContext.GetExtension<ITracingService>();
                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                if(context != null)
                    tracer.Trace("Context Retrieved");
                IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null)
                    tracer.Trace("Service Retrieved");

                string game = GameName.Get(executionContext);

                ColumnSet cs = new ColumnSet();
                cs.AddColumn("potrv_boardsessionoption");
                
                // Only the lookup column is fetched from the record the workflow runs on,
                // identified by the context's entity name and id.
                Entity session = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, cs);
                // A missing lookup becomes an empty reference whose LogicalName is null, so the
                // check below fails and control goes to the final else branch rather than
                // throwing.
                EntityReference player = (session.GetAttributeValue<EntityReference>("potrv_boardsessionoption") == null) ? new EntityReference() : session.GetAttributeValue<EntityReference>("potrv_boardsessionoption");
                if (player != null && (player.LogicalName == "lead" || player.LogicalName == "contact"))
                {
                    // The variable below is named lead but holds a contact record when the lookup
                    // targets a contact; both entity types must carry these five columns or the
                    // retrieve fails.
                    var leadCol = new ColumnSet("pwr_game", "potrv_countoffasleads", "potrv_countofwronganswers", "potrv_countofcorrectanswers", "potrv_lastphonenumber");
                    var lead = service.Retrieve(player.LogicalName, player.Id, leadCol);
                    if (player.LogicalName == "lead")
                    {
                        isLead.Set(executionContext, true);
                        OutLead.Set(executionContext, player);
                    }
                    else
                    {
                        isLead.Set(executionContext, false);
                        OutContact.Set(executionContext, player);
                    }

                    // A null pwr_game on a first-time player also differs from the input, so for
                    // example a player with no game and input "Quiz" takes the reset branch and
                    // gets counters of 0.
                    if (lead.GetAttributeValue<string>("pwr_game") != game)
                    {
                        lead["pwr_game"] = game;
                        lead["potrv_countoffasleads"] = 0;
                        lead["potrv_countofwronganswers"] = 0;
                        lead["potrv_countofcorrectanswers"] = 0;
                        lead["potrv_lastphonenumber"] = InPhoneNumber.Get(executionContext);
                        // Only the five attributes set on the retrieved entity are sent, because
                        // the entity was loaded with just those columns.
                        service.Update(lead);
                        OutUpdatePlayerField.Set(executionContext, true);
                        OutIsPlaying.Set(executionContext, true);
                        OutHasUnasnweredSurvey.Set(executionContext, false);
                    }
                    else
                    {
                        OutIsPlaying.Set(executionContext, true);
                        OutUpdatePlayerField.Set(executionContext, false);
                        // Survey activities count as unanswered when potrv_answersurvey is null
                        // and their potrv_boardsessionoption equals the player's id.
                        QueryExpression surveyQuery = new QueryExpression("posp_surveyactivity");
                        surveyQuery.ColumnSet = new ColumnSet(new string[] { "potrv_boardsessionoption", "potrv_answersurvey" });
                        var filter = new FilterExpression(LogicalOperator.And);
                        filter.AddCondition("potrv_boardsessionoption", ConditionOperator.Equal, player.Id);
                        filter.AddCondition("potrv_answersurvey", ConditionOperator.Null);
                        surveyQuery.Criteria.AddFilter(filter);
                        // NoLock lets the query read without taking shared locks, so it may see
                        // rows from uncommitted transactions.
                        surveyQuery.NoLock = true;
                        var survey = service.RetrieveMultiple(surveyQuery).Entities;
                        if(survey.Count > 0)
                        {
                            OutHasUnasnweredSurvey.Set(executionContext, true);
                            // The query has no ordering, so with several unanswered surveys which
                            // one is returned is not fixed.
                            OutUnansweredSurvey.Set(executionContext, new EntityReference("posp_surveyactivity", survey.First().Id));
                        }
                        else
                        {
                            OutHasUnasnweredSurvey.Set(executionContext, false);
                            OutUpdatePlayerField.Set(executionContext, false);
                        }
                    }      
                }
                else
                {
                    // The lead and contact reference outputs are left unset in this branch.
                    OutHasUnasnweredSurvey.Set(executionContext, false);
                    OutUpdatePlayerField.Set(executionContext, false);
                    OutIsPlaying.Set(executionContext, false);
                    isLead.Set(executionContext, false);
                }
            }
            catch (Exception ex)
            {
                // The rethrown exception carries the original exception's type, message and stack
                // trace as its message text, but its own type is plain Exception.
                throw new Exception(ex.ToString());
            }
        }

    }
}
