/*
 * Supplies the player-facing texts for a named trivia game to a workflow, one per output argument.
 * Execute gets an organization service for the workflow's user and runs eleven lookups through
 * TriviaHelpers.getGameMessages, one for each PowerTrivia_MessageType the outputs use. Each lookup
 * picks one of the returned records at random, or uses a fixed default text when the game has none
 * of that type. A step label is updated before each lookup so that a failure can be rethrown with
 * the name of the step. The static random generator is the only state kept between runs.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    public class GetMessages : CodeActivity
    {

        /// <summary>
        /// Random.Shared is one process-wide instance, so every execution of this activity draws
        /// from the same generator instead of creating its own.
        /// </summary>
        public static System.Random rng = System.Random.Shared;

        /// <summary>
        /// The game name is passed unchanged to every lookup below; this activity does no checking
        /// of it itself.
        /// </summary>
        [Input("GameName")]
        public InArgument<string> InGame { get; set; }


        /// <summary>
        /// If Execute finishes without an exception, every output below has been set, either to a
        /// stored message text or to its default.
        /// </summary>
        [Output("BeforeGameStartMessage")]
        public OutArgument<string> BeforeGameStartMessage { get; set; }

        [Output("FirstSurveyMessage")]
        public OutArgument<string> FirstSurveyMessage { get; set; }

        [Output("WaitMessage")]
        public OutArgument<string> WaitMessage { get; set; }

        [Output("AlreadyPlayingMessage")]
        public OutArgument<string> AlreadyPlayingMessage { get; set; }


        [Output("NotExistScoreMessage")]
        public OutArgument<string> NotExistScoreMessage { get; set; }


        [Output("CorrectMessage")]
        public OutArgument<string> CorrectMessage { get; set; }

        [Output("IncorrectMessage")]
        public OutArgument<string> IncorrectMessage { get; set; }


        [Output("WebformInitialMessage")]
        public OutArgument<string> WebformInitialMessage { get; set; }

        [Output("RescheduleMessage")]
        public OutArgument<string> RescheduleMessage { get; set; }

        [Output("PerfectMessage")]
        public OutArgument<string> PerfectMessage { get; set; }

        [Output("GameOverMessage")]
        public OutArgument<string> GameOverMessage { get; set; }


        /// <summary>
        /// Executes the workflow activity.
        /// </summary>
        /// <param name="executionContext">The execution context.</param>
        protected override void Execute(CodeActivityContext executionContext)
        {
            //Create the tracing service
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();

            //Create the context
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();

            // The context check only controls whether the trace line is written.
            if (context != null)
            {
                tracingService.Trace("Workflow Context Initialized");
            }

            //Create the OrganizationService
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The service runs as the user named by the workflow context, so the message queries
            // return only records that user can read.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            if (service != null)
            {
                tracingService.Trace("Organization Service Initialized");
            }


           
            // The same game name value is read once here and used for all eleven lookups.
            string gameName = InGame.Get(executionContext);

            // Each step reassigns this label before its query, so the catch block can report which
            // lookup was running when something threw.
            string currentOperation = "GameStart";

            try
            {


                // Every block from here on uses the same pattern: query the messages of one type
                // for the game, then pick one at random or fall back to a default.
                DataCollection<Entity> messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.GameStart);
                // The count check is needed because with zero records there is no element to
                // index, so the default text is used instead.
                if(messages.Count > 0)
                {
                    // Next(n) returns a value from 0 to n-1; with 3 records rnd is 0, 1 or 2, so
                    // each record can be picked.
                    int rnd = rng.Next(messages.Count);
                    // GetAttributeValue returns null when the record has no pt_messagetext value,
                    // so this output can be null even though a record was found.
                    BeforeGameStartMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    // Default used when the game has no GameStart messages.
                    BeforeGameStartMessage.Set(executionContext, "Welcome to trivia!  Please provide a name as indication of who's present.");
                }

                // The label names the output being filled, unlike the first step, whose label is
                // "GameStart".
                currentOperation = "CorrectMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.SurveyCorrect);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    CorrectMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    CorrectMessage.Set(executionContext, "All right!");
                }

                currentOperation = "IncorrectMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.SurveyIncorrect);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    IncorrectMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    IncorrectMessage.Set(executionContext, "Maybe next time");
                }

                currentOperation = "AlreadyPlayingMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.UserAlreadyPlaying);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    AlreadyPlayingMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    AlreadyPlayingMessage.Set(executionContext, "You're already playing, please wait til your turn comes and you get a message!");
                }



                currentOperation = "WaitMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.Wait);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    WaitMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    WaitMessage.Set(executionContext, "Please wait, I'm trying my hardest!");
                }



                currentOperation = "NotExistScoreMessage";
                // Messages of type ScoreNotEnoughPoints feed the NotExistScoreMessage output.
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.ScoreNotEnoughPoints);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    NotExistScoreMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    NotExistScoreMessage.Set(executionContext, "Sorry, you aren't on the list!");
                }


                currentOperation = "PerfectMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.PerfectScore);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    PerfectMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    PerfectMessage.Set(executionContext, "Yes, you're correct (congrats to you)");
                }

                currentOperation = "GameOverMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.GameOver);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    GameOverMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    GameOverMessage.Set(executionContext, "This concludes the competition.");
                }

                currentOperation = "WebformInitialMessage";
                // No lookup depends on an earlier one; the order affects only which outputs are
                // already set when a later step throws.
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.WebformInitialMessage);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    WebformInitialMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    WebformInitialMessage.Set(executionContext, "Thanks for playing!  Were you called?  (*Wait when the game starts)");
                }

                currentOperation = "RescheduleMessage";
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.SurveyReschedule);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    RescheduleMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    RescheduleMessage.Set(executionContext, "Sorry about that, we're going to game on in 5 seconds");
                }

                //FirstSurveyMessage

                currentOperation = "FirstSurveyMessage";
                // FirstSurveyMessage is filled last even though its output is declared second; it
                // reads SurveyInitial messages.
                messages = TriviaHelpers.getGameMessages(gameName, service, PowerTrivia_MessageType.SurveyInitial);
                if (messages.Count > 0)
                {
                    int rnd = rng.Next(messages.Count);
                    FirstSurveyMessage.Set(executionContext, messages[rnd].GetAttributeValue<string>("pt_messagetext"));
                }
                else
                {
                    FirstSurveyMessage.Set(executionContext, "Hello, time for one mystery question!");
                }
            }
            catch (Exception ex)
            {
                // Any exception from a lookup is wrapped with the current step name and kept as
                // the inner exception. For example, a failure in the GameOver query produces
                // "error in get messages GameOverMessage". Outputs set by earlier steps are not
                // cleared before the rethrow.
                throw new Exception("error in get messages " + currentOperation, ex);
            }
            
        }
    }
}
