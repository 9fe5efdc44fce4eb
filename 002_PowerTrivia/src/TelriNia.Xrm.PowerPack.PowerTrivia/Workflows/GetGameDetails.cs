/*
 * Two workflow activities look up a trivia game by the name passed in. GetGameRef returns a
 * reference to the game and the form name stored on it. It also returns two deadlines, made by
 * adding the game's time limit and its wrong-answer wait to the current time. When no game
 * matches, it returns an empty reference and the current time for both deadlines.
 * GetWebformInitialMessage returns the text of the first initial-message record that
 * TriviaHelpers.getGameMessages gives for the game, or a fixed error text when there is none. Both
 * create the organization service as the user the workflow runs for.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    public class GetGameRef : CodeActivity
    {

        #region Arguments


        [Input("GameName")]
        public InArgument<string> InGame { get; set; }

        [Output("GameRef"), ReferenceTarget("pwr_game")]
        public OutArgument<EntityReference> OutGame { get; set; }

        [Output("FormURL")]
        public OutArgument<string> OutForm { get; set; }

        [Output("NextWrong")]
        public OutArgument<DateTime> OutTimeIncorrect { get; set; }

        [Output("NextRight")]
        public OutArgument<DateTime> OutTimeCorrect { get; set; }

        #endregion

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Marks how far Execute has got, and the catch puts it in front of the error text. A
            // failure before or while the game is read shows "webURL:". A failure while setting
            // the times shows "TIME RETRIEVAL:". A failure while setting the form shows "TIME
            // RETRIEVAL: URL:".
            string stringToInclude = "webURL:";
            try
            {
                ITracingService tracer = executionContext.GetExtension<ITracingService>();

                IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
                if (context != null)
                    tracer.Trace("In CreateReportV2.cs");

                IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null)
                    tracer.Trace("Service instantiated");

                string inputGameName = InGame.Get(executionContext);
                // get game 
                EntityReference outputRef = TriviaHelpers.GetGameRef(inputGameName, service);
                // A null reference from TriviaHelpers.GetGameRef is the no-match case. Otherwise
                // the game is read again by name, this time with the three columns below.
                if (outputRef != null)
                {
                    var cs = new ColumnSet("potrv_timelimitsec", "potrv_waitsecondsincorrect",
                        "potrv_webformname");
                    var outputGame = TriviaHelpers.getGame(inputGameName, cs, service);
                    stringToInclude = "TIME RETRIEVAL:";
                    // GetAttributeValue gives 0 for a missing value, so an unset limit makes the
                    // deadline now, and a limit of 30 gives now plus 30 seconds. Both deadlines
                    // use the server's local time from DateTime.Now.
                    DateTime waitTime = DateTime.Now + TimeSpan.FromSeconds(outputGame.GetAttributeValue<Int32>("potrv_timelimitsec"));
                    OutTimeCorrect.Set(executionContext, waitTime);
                    DateTime waitTimeInc = DateTime.Now + TimeSpan.FromSeconds(outputGame.GetAttributeValue<Int32>("potrv_waitsecondsincorrect"));
                    OutTimeIncorrect.Set(executionContext, waitTimeInc);
                    stringToInclude += " URL:";
                    OutForm.Set(executionContext, outputGame.GetAttributeValue<string>("potrv_webformname"));
                    stringToInclude += " URL SET:";
                } else
                {
                    // With no matching game, the game output is still set, to a pwr_game reference
                    // with an empty id and empty name. Both deadlines are set to now, and the form
                    // output is left unset.
                    EntityReference blank = new EntityReference();
                    blank.Id = Guid.Empty;
                    blank.Name = "";
                    blank.LogicalName = "pwr_game";
                    outputRef = blank;
                    OutTimeCorrect.Set(executionContext, DateTime.Now);
                    OutTimeIncorrect.Set(executionContext, DateTime.Now);
                }
                OutGame.Set(executionContext, outputRef);
            }
            catch (Exception ex)
            {
                // Rethrows with the progress marker first and the whole original exception text
                // after it, stack trace included. The original is not kept as the inner exception.
                throw new Exception(stringToInclude + ex);
            }
        }
    }

    public class GetWebformInitialMessage : CodeActivity
    {
        #region Arguments


        [Input("GameName")]
        public InArgument<string> InGame { get; set; }


        [Output("WaitTime")]
        public OutArgument<string> OutMessage { get; set; }


        #endregion

        protected override void Execute(CodeActivityContext executionContext)
        {

            ITracingService tracer = executionContext.GetExtension<ITracingService>();

            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if (context != null)
                tracer.Trace("In CreateReportV2.cs");

            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            if (service != null)
                tracer.Trace("Service instantiated");
            string inputGameName = InGame.Get(executionContext);

            // Only the first returned message is used, in whatever order
            // TriviaHelpers.getGameMessages gives them.
            var messagesToDisplay = TriviaHelpers.getGameMessages(inputGameName, service, PowerTrivia_MessageType.WebformInitialMessage);

            // An empty list gives a fixed error text instead of failing the step.
            if (messagesToDisplay.Count > 0)
            {
                OutMessage.Set(executionContext, messagesToDisplay[0].GetAttributeValue<string>("pt_messagetext"));
            }
            else
            {
                OutMessage.Set(executionContext, "An error has occurred, try again.");
            }
        }
    }
}
