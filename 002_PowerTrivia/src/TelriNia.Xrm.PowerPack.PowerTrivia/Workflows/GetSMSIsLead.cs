/*
 * Reads the sender of the SMS record that the workflow runs on and, when that sender is a lead or
 * a contact, compares the sender's pwr_game text with the pwr_name of the game that
 * TriviaHelpers.getGame returns for the sender. The result is reported through the outputs:
 * whether they are playing, whether the sender is a lead, a reference to the sender, and the game
 * name.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.Activities;

    /// <summary>This method will determine if the incoming sms is a lead or a contact, and whether or not they are playing.</summary>
    public class GetSMSIsLead : CodeActivity
    {
        #region Input parameters

        /// <summary>
        /// The subject is only tested for being empty; its text is not otherwise used.
        /// </summary>
        [Input("Subject")]
        public InArgument<string> InSubject { get; set; }

        #endregion

        #region Output parameters

        [Output("isLeadBool")]
        public OutArgument<bool> OutIsLead { get; set; }
        
        [Output("isPlayingBool")]
        public OutArgument<bool> OutIsPlaying { get; set; }

        [Output("GameName")]
        public OutArgument<string> OutGameName { get; set; }

        [Output("RegardingLead")]
        [ReferenceTarget("lead")]
        public OutArgument<EntityReference> OutLead { get; set; }

        [Output("RegardingContact")]
        [ReferenceTarget("contact")]
        public OutArgument<EntityReference> OutContact { get; set; }

        #endregion

        /// <summary>Executes the workflow activity.</summary>
        /// <param name="executionContext">The execution context.</param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            try
            {
                // Get Service context
                var tracingService = executionContext.GetExtension<ITracingService>();
                var context = executionContext.GetExtension<IWorkflowContext>();
                if (context != null) tracingService.Trace("Context obtained");
                var serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                var service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null) tracingService.Trace("Organization Service ready");

                string getgamename = string.Empty;
                // Stays unfilled unless the sender is a lead or contact, so its logical name later
                // tells the playing check whether a person record was actually read.
                Entity sender = new Entity();

                // With an empty subject no record is read, and only the game name output gets the
                // error text; the playing, lead and reference outputs are left unset.
                if (string.IsNullOrEmpty(InSubject.Get(executionContext)))
                {
                    getgamename = "GAME_ERROR. NOT A LEAD OR A CONTACT.";
                }
                else
                {
                    var senderCol = new ColumnSet();
                    senderCol.AddColumn("sender");
                    Entity smsActivity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, senderCol);
                    // A missing sender becomes an empty reference whose logical name matches
                    // neither type, so it falls through to the error text.
                    EntityReference senderRef = smsActivity.GetAttributeValue<EntityReference>("sender") != null ? smsActivity.GetAttributeValue<EntityReference>("sender") : new EntityReference();
                    if (senderRef.LogicalName == "lead" || senderRef.LogicalName == "contact")
                    {
                        var personcol = new ColumnSet();
                        personcol.AddColumn("pwr_game");
                        sender = service.Retrieve(senderRef.LogicalName, senderRef.Id, personcol);

                        // If pwr_game is absent this is null, which skips the playing check below
                        // and returns a null game name.
                        getgamename = sender.GetAttributeValue<string>("pwr_game");

                    }
                    else
                    {
                        getgamename = "GAME_ERROR. NOT A LEAD OR A CONTACT.";
                    }

                    //Check to see if this lead/contact is playing anything that time
                    if (sender.LogicalName != null && !string.IsNullOrEmpty(getgamename))
                    {

                        var leadingametitlecol = new ColumnSet();
                        leadingametitlecol.AddColumn("pwr_name");
                        // getGame is given the sender reference, not the game name, and only
                        // pwr_name is read from what it returns.
                        string game = TriviaHelpers.getGame(senderRef, leadingametitlecol, service).GetAttributeValue<string>("pwr_name");

                        // For example, pwr_game "Quiz" and pwr_name "Quiz" give true, while "Quiz"
                        // and "quiz" give false because the comparison is ordinal and
                        // case-sensitive.
                        bool isPlaying = game == getgamename;
                        OutIsPlaying.Set(executionContext, isPlaying);

                        // Only one of the two reference outputs is filled, matching the sender
                        // type.
                        if (sender.LogicalName == "lead")
                        {
                            OutIsLead.Set(executionContext, true);
                            OutLead.Set(executionContext, sender.ToEntityReference());
                        }
                        else
                        {
                            OutIsLead.Set(executionContext, false);
                            OutContact.Set(executionContext,  sender.ToEntityReference());
                        }

                    }
                    else
                    {
                        OutIsPlaying.Set(executionContext, false);
                    }

                }
                 // Runs on every path that completes without an exception, including the
                 // error-text cases.
                 OutGameName.Set(executionContext, getgamename);
            }
            catch
            {
                // Any failure is swallowed, and only isPlaying is set, so the game name and other
                // outputs keep their defaults.
                OutIsPlaying.Set(executionContext, false);
            }
        }

    }
}
