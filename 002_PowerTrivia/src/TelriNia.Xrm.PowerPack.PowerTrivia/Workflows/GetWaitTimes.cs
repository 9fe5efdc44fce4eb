/*
 * Two workflow activities give the number of seconds to wait after a correct or an incorrect
 * answer, for the game linked to the record the workflow runs on. Each reads that record's
 * pwr_game column as a game name and queries pwr_game records whose pwr_name equals it. It then
 * returns the matching wait column of the first result. No match gives 0, and any exception gives
 * 1. The two activities differ only in the column they read and the output they set.
 */
using System;
using System.Activities;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    public class GetWaitCorrect : CodeActivity
    {
        #region Arguments


        [Output("WaitTime")]
        public OutArgument<int> OutWaitCorrect { get; set; }

        #endregion

        protected override void Execute(CodeActivityContext executionContext)
        {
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

                // Stays 0 when no game has that name, and GetAttributeValue also gives 0 when the
                // column is empty.
                Int32 waitTime = 0;
                var playerColumns = new ColumnSet();
                playerColumns.AddColumn("pwr_game");
                // Reads the primary record, whatever entity it is, by the entity name and id from
                // the workflow context. It fetches only pwr_game, whose value is then read as a
                // string.
                var player = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, playerColumns);
                var gameName = player.GetAttributeValue<string>("pwr_game");
                // Matches by name, not id, so if several games share a name the first one returned
                // is used. There is no set order, since the query has no sort. NoLock reads
                // without taking shared locks.
                var query = new QueryExpression("pwr_game")
                {
                    ColumnSet = new ColumnSet("potrv_waitsecondscorrect"),
                    Criteria = new FilterExpression(LogicalOperator.And)
                    {
                        Conditions =
                            {
                                new ConditionExpression("pwr_name", ConditionOperator.Equal, gameName)
                            }
                    },
                    NoLock = true
                };
                var results = service.RetrieveMultiple(query).Entities;
                if (results.Count > 0)
                {
                    waitTime = results[0].GetAttributeValue<Int32>("potrv_waitsecondscorrect");
                }
                OutWaitCorrect.Set(executionContext, waitTime);
            }
            catch 
            {
                // Any failure, from creating the service to running the query, sets 1 instead of
                // ending the workflow with an error. The caller therefore cannot tell a failure
                // from a game set to one second.
                OutWaitCorrect.Set(executionContext, 1);
            }
        }
    }


    public class GetWaitIncorrect : CodeActivity
    {
        #region Arguments


        [Output("WaitTime")]
        public OutArgument<int> OutWaitIncorrect { get; set; }

        #endregion

        protected override void Execute(CodeActivityContext executionContext)
        {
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

                // Same steps as GetWaitCorrect, but reading potrv_waitsecondsincorrect, so there
                // is 0 on no match or an empty column.
                Int32 waitTimeInc = 0;
                var playerColumns = new ColumnSet();
                playerColumns.AddColumn("pwr_game");
                var player = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, playerColumns);
                var gameName = player.GetAttributeValue<string>("pwr_game");
                var query = new QueryExpression("pwr_game")
                {
                    ColumnSet = new ColumnSet("potrv_waitsecondsincorrect"),
                    Criteria = new FilterExpression(LogicalOperator.And)
                    {
                        Conditions =
                            {
                                new ConditionExpression("pwr_name", ConditionOperator.Equal, gameName)
                            }
                    },
                    NoLock = true
                };
                var results = service.RetrieveMultiple(query).Entities;
                if (results.Count > 0)
                {
                    waitTimeInc = results[0].GetAttributeValue<Int32>("potrv_waitsecondsincorrect");
                }
                OutWaitIncorrect.Set(executionContext, waitTimeInc);
            }
            catch
            {
                // As in GetWaitCorrect, any exception sets 1 second.
                OutWaitIncorrect.Set(executionContext, 1);
            }
        }
    }
}
