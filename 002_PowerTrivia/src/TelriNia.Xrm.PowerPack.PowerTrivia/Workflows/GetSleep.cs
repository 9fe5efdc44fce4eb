namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System;
    using System.Activities;

    /// <summary>
    /// Uses the game's daily schedules to decide whether play goes on now, is rescheduled to a
    /// later start, or is over.
    /// </summary>
    public class GetSleep : CodeActivity
    {

        #region Input Parameters

        [Input("Game")]
        public InArgument<string> InGame { get; set; }

        #endregion

        #region Output Parameters

        [Output("GameOverBool")]
        public OutArgument<bool> OutGameOver { get; set; }
        
        [Output("RescheduleBool")]
        public OutArgument<bool> OutRescheduleBool { get; set; }

        [Output("RescheduleTime")]
        public OutArgument<DateTime> OutRescheduleTime { get; set; }

        [Output("RescheduleMessage")]
        public OutArgument<string> OutRescheduleMessage { get; set; }

        #endregion

        #region Main code

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Updated as work progresses and put in front of the rethrown exception text, to
            // locate the failure.
            string stepname = "Initialization";
            try
            {
                // Get Service context
                var tracingService = executionContext.GetExtension<ITracingService>();
                var context = executionContext.GetExtension<IWorkflowContext>();
                if (context != null) tracingService.Trace("Context obtained");
                var serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                var service = serviceFactory.CreateOrganizationService(context.UserId);
                if (service != null) tracingService.Trace("Organization Service ready");

                stepname = "basics";

                string game = InGame.Get<string>(executionContext);
                int scenario = 0;
                DateTime returnTime = new DateTime();
                // All schedule comparisons below are made in UTC. Schedule values are converted
                // with ToUniversalTime before comparing.
                DateTime nowUTC = DateTime.Now.ToUniversalTime();

                //retrieve the game id        
                var cols = new ColumnSet("powertrivia_trivia_campaignid");
                Entity Game = TriviaHelpers.getGame(game, cols, service);
                Guid triviagameid = Guid.Empty;
                // If no game is found, triviagameid stays Guid.Empty, and the schedule query below
                // filters on that value.
                if (Game.Id == Guid.Empty)
                {
                    stepname += "Fail: No Game ID.";
                }
                else
                {
                    triviagameid = Game.Id;
                    stepname += "Game Id: ";
                }


                //Check if this is currently included in any Day's schedule.
                var schedQuery = new QueryExpression("powertrivia_daily_schedule");
                schedQuery.ColumnSet = new ColumnSet(new string[] { "powertrivia_scheduledstart", "powertrivia_scheduledend" });
                var schedFilter = new FilterExpression();
                schedFilter.AddCondition("powertrivia_trivia_campaignid", ConditionOperator.Equal, triviagameid);
                // Ascending start order is required. Schedules[0] must be the earliest slot, and
                // the loop below stops at the first match in time order.
                schedQuery.Orders.Add(new OrderExpression("powertrivia_scheduledstart", OrderType.Ascending));
                schedQuery.Criteria.AddFilter(schedFilter);
                schedQuery.NoLock = true;

                var Schedules = service.RetrieveMultiple(schedQuery).Entities;

                if (Schedules.Count > 0)
                {
                    //Schedules are available.

                    //Get first schedule time to start the game.
                    DateTime firstScheduleStart = Schedules[0].GetAttributeValue<DateTime>("powertrivia_scheduledstart").ToUniversalTime();

                    //check if this is before the first schedule time
                    if (nowUTC < firstScheduleStart)
                    {
                       //This is before the first schedule time
                       scenario = 1;
                       returnTime = (firstScheduleStart).ToLocalTime();
                    }
                    else
                    {

                        //Get all schedules.
                        foreach (Entity Sched in Schedules)
                        {
                            //condition: There is an uncompleted Schedule currently happening, and the game has not been completed
                            if ((nowUTC >= Sched.GetAttributeValue<DateTime>("powertrivia_scheduledstart").ToUniversalTime()) 
                                && (nowUTC <= Sched.GetAttributeValue<DateTime>("powertrivia_scheduledend").ToUniversalTime()))
                            {
                                scenario = 2;
                                returnTime = DateTime.Now.ToLocalTime();
                                break; //Get out of the loop and return
                            }

                            //condition: There is a future schedule, and the game has not been completed
                            if (nowUTC < Sched.GetAttributeValue<DateTime>("powertrivia_scheduledstart").ToUniversalTime())
                            {
                                scenario = 3;
                                returnTime = Sched.GetAttributeValue<DateTime>("powertrivia_scheduledstart").ToLocalTime();
                                break; //Get out of the loop and return
                            }

                            //This schedule has passed; if no later schedule is found in the loop,
                            //there is no schedule time in the future for them to play the game.
                            scenario = 4;
                        }
                    }
                }
                else {
                    stepname += "Game Schedules not found.";
                }

                //Once we have iterated through all schedules, we know if there are any schedules left in the future. 
                switch (scenario)
                {
                    case 0:
                        //No schedules available. This means that we assume the game is in perpetual mode, simply means that there was
                        //no Day schedule associated with this game.
                        OutGameOver.Set(executionContext, false);
                        OutRescheduleBool.Set(executionContext, false);
                        // returnTime still holds its default DateTime value in this case.
                        OutRescheduleTime.Set(executionContext, returnTime.ToLocalTime());
                        break;

                    case 1:
                        //This is before the first schedule time

                        string dailystart = "";
                        // Only the first GameStart message is used, unlike the random pick in
                        // GetMessages.
                        var DailyStart =  TriviaHelpers.getGameMessages(game, service, PowerTrivia_MessageType.GameStart);

                        if (DailyStart.Count > 0)
                        {
                            dailystart = DailyStart[0].GetAttributeValue<string>("pt_messagetext");
                        }

                        OutGameOver.Set(executionContext, false);
                        OutRescheduleBool.Set(executionContext, true);
                        OutRescheduleTime.Set(executionContext, returnTime.ToLocalTime());
                        // Example: "Starts soon ,  Time: " followed by the local time, formatted
                        // by the current culture.
                        OutRescheduleMessage.Set(executionContext, dailystart + " ,  Time: " + returnTime.ToLocalTime().ToString());

                        break;

                    case 2:
                        //There is an uncompleted Schedule currently happening, and the game has not been completed
                        OutGameOver.Set(executionContext, false);
                        OutRescheduleBool.Set(executionContext, false);
                        OutRescheduleTime.Set(executionContext, returnTime.ToLocalTime());
                        break;

                    case 3:
                        //There exists a schedule available, and the game has not been completed

                        string unplay = "";
                        var GameUnplay = TriviaHelpers.getGameMessages(game, service, PowerTrivia_MessageType.SurveyReschedule);

                        if (GameUnplay.Count > 0)
                        {
                            unplay = GameUnplay[0].GetAttributeValue<string>("pt_messagetext");
                        }

                        OutGameOver.Set(executionContext, false);
                        OutRescheduleBool.Set(executionContext, true);
                        OutRescheduleTime.Set(executionContext, returnTime.ToLocalTime());
                        OutRescheduleMessage.Set(executionContext, unplay + " ,  Time: " + returnTime.ToLocalTime().ToString());

                        break;


                    case 4:
                        //There is no schedule available, (we are past the last scheduled), 
                        //last schedule has passed (even though it may have never started)
                        //Look up the game's queue message for this won status

                        QueryExpression NoScheduleAvailable = new QueryExpression("powertrivia_gamequeue");
                        NoScheduleAvailable.ColumnSet = new ColumnSet("powertrivia_smsmessage", "powertrivia_won");

                        FilterExpression NoScheduleAvailableFilter = new FilterExpression();
                        NoScheduleAvailableFilter.AddCondition("powertrivia_trivia_campaignid", ConditionOperator.Equal, triviagameid);
                        // Matches this exact won option value. The first matching queue row
                        // supplies the SMS text.
                        NoScheduleAvailableFilter.AddCondition("powertrivia_won", ConditionOperator.Equal, 999350012);
                        NoScheduleAvailable.Criteria.AddFilter(NoScheduleAvailableFilter);
                        NoScheduleAvailable.NoLock = true;


                        var NoScheduleWinners = service.RetrieveMultiple(NoScheduleAvailable).Entities;
                        // Used when no queue row matches, or as the starting value before a match
                        // replaces it.
                        string endedMessage = "Game Over";

                        if (NoScheduleWinners.Count > 0)
                        {
                            endedMessage = NoScheduleWinners[0].GetAttributeValue<string>("powertrivia_smsmessage");
                        }

                        OutGameOver.Set(executionContext, true);
                        OutRescheduleBool.Set(executionContext, false);
                        // RescheduleTime is not set for a finished game.
                        OutRescheduleMessage.Set(executionContext, endedMessage);

                        break;

                }
            }
            catch (Exception ex)
            {
                // The step marker and the full exception text become a new message, with no inner
                // exception attached.
                throw new Exception(stepname + ex);
            }
        }

        #endregion

    }
}
