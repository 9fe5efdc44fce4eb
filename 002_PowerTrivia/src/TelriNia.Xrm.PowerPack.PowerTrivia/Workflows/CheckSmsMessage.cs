/*
 * A workflow step that sorts an incoming SMS by comparing its lowercased, trimmed text with the
 * pwr_game fields potrv_smsincode, then potrv_topincode, then potrv_scoreincode. Each later query
 * runs only when the earlier ones found no game, so a text equal to one game's start code and
 * another game's top code is reported as a start message. The first matching game goes to OutGame
 * and at most one of the three flags becomes true. When nothing matches, all flags are false and
 * OutGame is left unset.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System.Linq;
    
    public class CheckSmsMessage : CodeActivity
    {
        #region Input Parameters
        [Input("SmsMessage")]
        public InArgument<string> InSmsMessage
        {
            get; set;
        }
        #endregion

        #region Output Parameters
        [Output("IsGameStartMessage")]
        public OutArgument<bool> OutIsGameStartMessage
        {
            get; set;
        }
        
        [Output("IsTopMessage")]
        public OutArgument<bool> OutIsTopMessage
        {
            get; set;
        }
        
        [Output("IsScoreMessage")]
        public OutArgument<bool> OutIsScoreMessage
        {
            get; set;
        }
        
        [Output("Game")]
        [ReferenceTarget("pwr_game")]
        public OutArgument<EntityReference> OutGame
        {
            get; set;
        }
        
        #endregion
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

                // These flags stay false unless a query below finds a game, and all three are
                // written out together after the lookups.
                bool isStart = false;
                bool isTop = false;
                bool isScore = false;

                // The text is normalized before comparison, for example "  PLAY " becomes "play",
                // so stored codes must match that form; a null input makes ToLower throw, and the
                // catch below rethrows that error.
                var query = new QueryExpression()
                {
                    EntityName = "pwr_game",
                    Criteria = new FilterExpression()
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression("potrv_smsincode", ConditionOperator.Equal, InSmsMessage.Get(executionContext).ToLower().Trim()),
                        }
                    },
                    NoLock = true
                };
                var games = service.RetrieveMultiple(query).Entities;
                if( games.Count > 0 )
                {
                    // Without ordering, if two games share the same start code the one returned is
                    // not fixed.
                    OutGame.Set(executionContext, new EntityReference("pwr_game", games.First().Id));
                    isStart = true;
                } 
                else
                {
                    // The top-list code is checked only after no start code matched.
                    var secondQuery = new QueryExpression()
                    {
                        EntityName = "pwr_game",
                        Criteria = new FilterExpression()
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                            {
                                new ConditionExpression("potrv_topincode", ConditionOperator.Equal, InSmsMessage.Get(executionContext).ToLower().Trim()),
                            }
                        },
                        NoLock = true
                    };
                    var topGames = service.RetrieveMultiple(secondQuery).Entities;
                    if( topGames.Count > 0) 
                    {
                        OutGame.Set(executionContext, new EntityReference("pwr_game", topGames.First().Id));
                        isTop = true;
                    } 
                    else
                    {
                        // The score code is checked last, and only when neither start nor top code
                        // matched.
                        var thirdQuery = new QueryExpression()
                        {
                            EntityName = "pwr_game",
                            Criteria = new FilterExpression()
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("potrv_scoreincode", ConditionOperator.Equal, InSmsMessage.Get(executionContext).ToLower().Trim()),
                                }
                            },
                            NoLock = true
                        };
                        var scoreGames = service.RetrieveMultiple(thirdQuery).Entities;
                        if (scoreGames.Count > 0)
                        {
                            OutGame.Set(executionContext, new EntityReference("pwr_game", scoreGames.First().Id));
                            isScore = true;
                        }
                    }
                }

                // Writing all three flags here means each output has a value even when no query
                // matched.
                OutIsGameStartMessage.Set(executionContext, isStart);
                OutIsTopMessage.Set(executionContext, isTop);
                OutIsScoreMessage.Set(executionContext, isScore);
            }
            catch (Exception ex)
            {
                // The original exception's full text, including its stack trace, becomes the
                // message of a new plain Exception.
                throw new Exception(ex.ToString());
            }
        }

    }
}
