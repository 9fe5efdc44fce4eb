/*
 * Picks a closing message for a trivia player, given as a lead or a contact, from how many of
 * their latest answers in the current game are correct. It reads the player's game, loads that
 * player's response records for the game with a set index, and counts the run of nonzero indexes
 * from the top of a descending list. That count, or whether any such run exists, selects a message
 * type, and TriviaHelpers.getGameMessages supplies the candidates. One candidate is chosen at
 * random and written to the Message output.
 */
#pragma warning disable 1591

using System;
using System.Activities;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{

	/// <summary>
	/// Workflow activity exposing two optional record inputs and one string output; Execute needs
	/// exactly one usable record, and the lead wins when both are set.
	/// </summary>
	public class GetNextQuestionMessage : CodeActivity
	{
        /// <summary>
        /// Backing fields for the workflow arguments; the platform assigns them through the public
        /// properties.
        /// </summary>
        private InArgument<EntityReference> lead;
        private InArgument<EntityReference> contact;
        private OutArgument<string> message;
        
        /// <summary>
        /// Holds the process-wide Random.Shared instance instead of a new generator per run, and is
        /// used only to pick one message from the candidate list.
        /// </summary>
        public static System.Random rng = System.Random.Shared;
		
		/// <summary>
		/// Input parameter for: Lead
		/// </summary>
		[global::Microsoft.Xrm.Sdk.Workflow.InputAttribute("Lead")]
		[global::Microsoft.Xrm.Sdk.Workflow.ReferenceTarget("lead")]
		public InArgument<global::Microsoft.Xrm.Sdk.EntityReference> InLead
		{
			get
			{
				return this.lead;
			}
			set
			{
				this.lead = value;
			}
		}
		
		/// <summary>
		/// Input parameter for: Contact
		/// </summary>
		[global::Microsoft.Xrm.Sdk.Workflow.InputAttribute("Contact")]
		[global::Microsoft.Xrm.Sdk.Workflow.ReferenceTarget("contact")]
		public InArgument<global::Microsoft.Xrm.Sdk.EntityReference> InContact
		{
			get
			{
				return this.contact;
			}
			set
			{
				this.contact = value;
			}
		}
		
		/// <summary>
		/// Output parameter for: Message
		/// </summary>
		[global::Microsoft.Xrm.Sdk.Workflow.OutputAttribute("Message")]
		public OutArgument<string> OutMessage
		{
			get
			{
				return this.message;
			}
			set
			{
				this.message = value;
			}
		}
		
		/// <summary>
		/// Executes the workflow activity.
		/// </summary>
		/// <param name="executionContext">The execution context.</param>
		protected override void Execute(CodeActivityContext executionContext)
		{
            // Every failure, including the missing-input exception below, reaches the catch at the
            // end and is rethrown with its full text.
            try
            {
                // Create a tracing service.
                ITracingService tracingService = executionContext.GetExtension<ITracingService>();
                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

                if (context != null)
                {
                    tracingService.Trace("Starting Execution");
                }

                // Create organization service
                IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
                // Queries run as the user in the workflow context, so they see only the records
                // that user can read.
                IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);

                if (orgService != null)
                {
                    tracingService.Trace("Organization Service Created");
                }

                // These defaults are what the message selection sees when the record has no
                // matching responses: a count of 0 and no retry, which leads to the
                // SurveyIncorrect message.
                bool retry = false;
                int correct = 0;
                string game = string.Empty;


                // The lead input is checked first, so the contact input is used only when no lead
                // is supplied.
                if (InLead.Get<EntityReference>(executionContext) != null)
                {
                    EntityReference lead = InLead.Get<EntityReference>(executionContext);

                    // Retrieve Game
                    var cols = new ColumnSet();
                    cols.AddColumn(TriviaRegardingObjectType.GameAttribute);
                    // Game code of the player record; the response query and the message lookup
                    // both use it, keeping both scoped to the same game.
                    game = TriviaHelpers.getGame(lead, cols, orgService).GetAttributeValue<string>(TriviaRegardingObjectType.GameAttribute);

                    // Retrieve Current Step Index
                    var query = new QueryExpression(TriviaResponseEntityType.EntityLogicalName);
                    query.ColumnSet = new ColumnSet(TriviaResponseRegarding.LogicalName, TriviaResponseAnswer.LogicalName, TriviaResponseTrivia.LogicalName, TriviaResponseIndex.LogicalName);
                    // The streak count below scans from the top of this descending order, so the
                    // order decides which responses count.
                    query.AddOrder(TriviaResponseTrivia.LogicalName, OrderType.Descending);

                    var filter = new FilterExpression(LogicalOperator.And);
                    filter.AddCondition(TriviaResponseRegarding.LogicalName, ConditionOperator.Equal, lead.Id);
                    // Excluding a null index means GetAttributeValue<int> below reads stored
                    // values, not the 0 it returns for a missing attribute.
                    filter.AddCondition(TriviaResponseIndex.LogicalName, ConditionOperator.NotNull);
                    filter.AddCondition(new ConditionExpression(TriviaResponseGame.LogicalName, ConditionOperator.Equal, game));

                    query.Criteria.AddFilter(filter);
                    // NoLock reads without taking shared locks, so a response saved at the same
                    // moment may or may not be seen.
                    query.NoLock = true;

                    var leadResponses = orgService.RetrieveMultiple(query);

                    correct = 0;
                    retry = false;

                    // Retry is set only when the topmost response has a nonzero index; an empty
                    // result or a top index of 0 leaves it false and the count at 0.
                    if (leadResponses.Entities.Count > 0 && leadResponses.Entities.First().GetAttributeValue<int>(TriviaResponseIndex.LogicalName) > 0)
                    {
                        retry = true;
                    }

                    if (retry)
                    {


                        // Counts consecutive responses from the top until the first index of 0.
                        // Example: indexes 4, 2, 1, 0, 3 give correct = 3, and the 3 after the
                        // zero is ignored.
                        foreach (var response in leadResponses.Entities)
                        {
                            if (response.GetAttributeValue<int>(TriviaResponseIndex.LogicalName) == 0)
                            {
                                break;
                            }
                            else
                            {
                                correct++;
                            }
                        }
                    }

                }
                else if (InContact.Get<EntityReference>(executionContext) != null)
                {
                    EntityReference contact = InContact.Get<EntityReference>(executionContext);

                    // Retrieve Game
                    var cols = new ColumnSet();
                    cols.AddColumn(TriviaRegardingObjectType.GameAttribute);
                    game = TriviaHelpers.getGame(contact, cols, orgService).GetAttributeValue<string>(TriviaRegardingObjectType.GameAttribute);

                    // Retrieve Current Step Index
                    var query = new QueryExpression(TriviaResponseEntityType.EntityLogicalName);
                    query.ColumnSet = new ColumnSet(TriviaResponseRegarding.LogicalName, TriviaResponseAnswer.LogicalName, TriviaResponseTrivia.LogicalName, TriviaResponseIndex.LogicalName);
                    query.AddOrder(TriviaResponseTrivia.LogicalName, OrderType.Descending);

                    var filter = new FilterExpression(LogicalOperator.And);
                    filter.AddCondition(TriviaResponseRegarding.LogicalName, ConditionOperator.Equal, contact.Id);
                    filter.AddCondition(TriviaResponseIndex.LogicalName, ConditionOperator.NotNull);
                    filter.AddCondition(new ConditionExpression(TriviaResponseGame.LogicalName, ConditionOperator.Equal, game));

                    query.Criteria.AddFilter(filter);
                    query.NoLock = true;

                    var contactResponses = orgService.RetrieveMultiple(query);


                    correct = 0;
                    retry = false;


                    if (contactResponses.Entities.Count > 0 && contactResponses.Entities.First().GetAttributeValue<int>(TriviaResponseIndex.LogicalName) > 0)
                    {
                        retry = true;
                    }

                    if (retry)
                    {

                        foreach (var response in contactResponses.Entities)
                        {
                            if (response.GetAttributeValue<int>(TriviaResponseIndex.LogicalName) == 0)
                            {
                                break;
                            }
                            else
                            {
                                correct++;
                            }
                        }
                    }


                }
                else
                {
                    // Reached only when neither input is set; the catch below wraps it again.
                    throw new Exception("Neither a Lead nor a Contact Were Supplied");
                };

                // The tiers match exact counts only: 10, 5 and 3 have their own message types,
                // while a run of 4 or 7 falls through to the retry message.
                if (correct == 10)
                {
                    var GameMessageGeneric = TriviaHelpers.getGameMessages(game, orgService, PowerTrivia_MessageType.PerfectScore);
                    // rng.Next(Count) returns an index from 0 up to Count minus 1, so each
                    // returned message is equally likely.
                    OutMessage.Set(executionContext, GameMessageGeneric[rng.Next(GameMessageGeneric.Count)].GetAttributeValue<string>(TriviaTemplateDescription.LogicalName));
                }
                else if(correct == 5)
                {
                    // These two tiers pass raw option values rather than named
                    // PowerTrivia_MessageType members; the helper receives them unchanged.
                    var GameMessageGeneric = TriviaHelpers.getGameMessages(game, orgService, 999350005);
                    OutMessage.Set(executionContext, GameMessageGeneric[rng.Next(GameMessageGeneric.Count)].GetAttributeValue<string>(TriviaTemplateDescription.LogicalName));
                }
                else if(correct == 3)
                {
                    var GameMessageGeneric = TriviaHelpers.getGameMessages(game, orgService, 999350004);
                    OutMessage.Set(executionContext, GameMessageGeneric[rng.Next(GameMessageGeneric.Count)].GetAttributeValue<string>(TriviaTemplateDescription.LogicalName));
                }
                else if (retry)
                {
                    // A streak of at least one nonzero index that is not 3, 5 or 10.
                    var GameMessageFail = TriviaHelpers.getGameMessages(game, orgService, PowerTrivia_MessageType.SurveyCorrect);
                    OutMessage.Set(executionContext, GameMessageFail[rng.Next(GameMessageFail.Count)].GetAttributeValue<string>(TriviaTemplateDescription.LogicalName));
                }
                else
                {
                    // No streak: there are no responses for this game, or the topmost index is 0.
                    var GameMessageFail = TriviaHelpers.getGameMessages(game, orgService, PowerTrivia_MessageType.SurveyIncorrect);
                    OutMessage.Set(executionContext, GameMessageFail[rng.Next(GameMessageFail.Count)].GetAttributeValue<string>(TriviaTemplateDescription.LogicalName));
                }
            }
            catch (Exception ex)
            {
                // The new exception carries ex.ToString(), so the original type, message and stack
                // trace survive as text while the thrown type becomes a plain Exception.
                throw new Exception(ex.ToString());
            }
		}
	}
}
#pragma warning restore 1591
