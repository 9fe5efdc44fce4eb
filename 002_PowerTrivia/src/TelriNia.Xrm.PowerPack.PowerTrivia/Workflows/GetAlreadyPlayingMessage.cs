/*
 * A workflow step that fetches the message configured for the UserAlreadyPlaying type of the named
 * game and returns its pt_messagetext through the WaitTime output. Unlike the other steps, it has
 * no catch block, so exceptions reach the workflow unwrapped.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.Linq;
    
    public class GetAlreadyPlayingMessage : CodeActivity
    {
        #region Input Parameters
        [Input("GameName")]
        public InArgument<string> InGame
        {
            get; set;
        }
        #endregion

        #region Output Parameters
        [Output("WaitTime")]
        public OutArgument<string> OutMessage
        {
            get; set;
        }
        #endregion
        protected override void Execute(CodeActivityContext executionContext)
        {
            var tracer = executionContext.GetExtension<ITracingService>();
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            if(context != null)
                tracer.Trace("Context Retrieved");
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            if (service != null)
                tracer.Trace("Service Retrieved");

            string inGame = InGame.Get(executionContext);

            // The game name, service and message type are passed to TriviaHelpers.getGameMessages,
            // which returns a sequence of message entities.
            var messages = TriviaHelpers.getGameMessages(inGame, service, PowerTrivia_MessageType.UserAlreadyPlaying);
            // The null-conditional access makes the output null when no message exists; with
            // several messages only the first one returned is used.
            OutMessage.Set(executionContext, messages.FirstOrDefault()?.GetAttributeValue<string>("pt_messagetext"));
        }
    }
}
