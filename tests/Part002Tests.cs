/*
 * Checks the PowerTrivia workflow activities against one in-memory game built by TriviaOrg: the
 * game record, one message per type, and a lead and a contact whose pwr_game holds the game's
 * name. MessageTests cover matching an SMS to the game's codes, reading messages by type with
 * their defaults, and choosing the next question's message from a player's answer streak.
 * PlayerTests cover board sessions, the next unanswered survey, wait times and SMS senders.
 * SleepTests cover rescheduling against the game's daily schedules and ending the game. Each test
 * class makes a fresh TriviaOrg for each test, and each run is given its own host.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using TelriNia.Xrm.PowerPack.PowerTrivia.Workflows;
using Xunit;
using static PowerPack.Tests.Crm;

namespace PowerPack.Tests
{
    /// <summary>A game with a message "m{type}" of every type, and a lead and a contact playing it.</summary>
    public class TriviaOrg
    {
        /// <summary>
        /// The game's name, used by the players, the responses and the activities' InGame inputs to
        /// find the game.
        /// </summary>
        public const string Name = "Trivia Night";

        /// <summary>
        /// play, top and score are the codes CheckSmsMessage matches. potrv_timelimitsec 30 and
        /// potrv_waitsecondsincorrect 10 set GetGameRef's two times. potrv_waitsecondscorrect 5 and
        /// the same 10 are what GetWaitCorrect and GetWaitIncorrect return, and signup comes back
        /// as OutForm.
        /// </summary>
        public readonly Entity Game = Rec("pwr_game", ("pwr_name", Name), ("potrv_smsincode", "play"), ("potrv_topincode", "top"),
            ("potrv_scoreincode", "score"), ("potrv_timelimitsec", 30), ("potrv_waitsecondscorrect", 5),
            ("potrv_waitsecondsincorrect", 10), ("potrv_webformname", "signup"));

        /// <summary>
        /// Players hold the game's name as text, not a reference to the game record.
        /// </summary>
        public readonly Entity Lead = Rec("lead", ("pwr_game", Name));

        public readonly Entity Contact = Rec("contact", ("pwr_game", Name));

        public readonly List<Entity> Records = new List<Entity>();

        public TriviaOrg()
        {
            Records.AddRange(new[] { Game, Lead, Contact });
            // This gives types 999350000 to 999350011 plus 999350014, thirteen in all. Each text
            // is m followed by the type, for example m999350007, so a test can tell which type was
            // read.
            foreach (int type in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 14 }.Select(t => 999350000 + t))
            {
                Records.Add(Rec("pwr_message", ("pwr_gameid", Game.ToEntityReference()), ("pwr_messagetype", type), ("pt_messagetext", "m" + type)));
            }
        }

        /// <summary>
        /// Builds a new host from the shared records plus any extra records given.
        /// </summary>
        public Host Host(params Entity[] extra)
        {
            return new Host(Records.Concat(extra));
        }

        /// <summary>
        /// Builds a response row. posp_triviagameid holds the player, and posp_contactid holds the
        /// survey, or the game itself in the streak tests. posp_index holds the result, and
        /// createdon lies minutesAgo in the past.
        /// </summary>
        public Entity Response(Entity player, Entity survey, int index, int minutesAgo)
        {
            return Rec("posp_triviasurvey", ("posp_triviagameid", player.ToEntityReference()), ("posp_contactid", survey.ToEntityReference()),
                ("posp_triviagame", Name), ("posp_index", index), ("createdon", DateTime.UtcNow.AddMinutes(-minutesAgo)));
        }
    }

    public class MessageTests
    {
        private readonly TriviaOrg org = new TriviaOrg();

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " PLAY " and "Top" still match. "hello"
        /// matches no code, sets no flag and leaves OutGame null.
        /// </summary>
        [Theory]
        [InlineData(" PLAY ", "IsGameStartMessage")]
        [InlineData("Top", "IsTopMessage")]
        [InlineData("score ", "IsScoreMessage")]
        [InlineData("hello", null)]
        public void CheckSmsMessageSetsTheFlagOfTheGamesCode(string sms, string flag)
        {
            var outputs = org.Host().Run(new CheckSmsMessage(), null, ("InSmsMessage", sms));
            Assert.Equal(flag == "IsGameStartMessage", outputs["OutIsGameStartMessage"]);
            Assert.Equal(flag == "IsTopMessage", outputs["OutIsTopMessage"]);
            Assert.Equal(flag == "IsScoreMessage", outputs["OutIsScoreMessage"]);
            Assert.Equal(flag == null ? null : org.Game.ToEntityReference(), outputs["OutGame"]);
        }

        [Fact]
        public void MessageActivitiesReadTheGamesMessages()
        {
            Host host = org.Host();
            // Each activity returns the text of its own message type; for example,
            // UserAlreadyPlaying, 999350007, gives m999350007.
            Assert.Equal("m999350007", host.Run(new GetAlreadyPlayingMessage(), null, ("InGame", TriviaOrg.Name))["OutMessage"]);
            Assert.Equal("m999350011", host.Run(new GetWebformInitialMessage(), null, ("InGame", TriviaOrg.Name))["OutMessage"]);
            var messages = host.Run(new GetMessages(), null, ("InGame", TriviaOrg.Name));
            Assert.Equal("m999350000", messages["BeforeGameStartMessage"]);
            Assert.Equal("m999350001", messages["FirstSurveyMessage"]);
            Assert.Equal("m999350006", messages["PerfectMessage"]);
            Assert.Equal("m999350014", messages["RescheduleMessage"]);
        }

        [Fact]
        public void GameWithoutMessagesGetsTheDefaults()
        {
            // A game with no pwr_message records gets built-in texts instead of a failure.
            Entity other = Rec("pwr_game", ("pwr_name", "Quiz Cup"));
            Host host = org.Host(other);
            Assert.Equal("An error has occurred, try again.", host.Run(new GetWebformInitialMessage(), null, ("InGame", "Quiz Cup"))["OutMessage"]);
            var messages = host.Run(new GetMessages(), null, ("InGame", "Quiz Cup"));
            Assert.Equal("Maybe next time", messages["IncorrectMessage"]);
            Assert.Equal("This concludes the competition.", messages["GameOverMessage"]);
        }

        [Fact]
        public void UnknownGameIsAnError()
        {
            Host host = org.Host();
            // A game name with no record is an error, but the two activities report it with
            // different messages.
            Assert.Contains("does not exist", Assert.ThrowsAny<Exception>(() => host.Run(new GetAlreadyPlayingMessage(), null, ("InGame", "Nope"))).Message);
            Assert.Equal("error in get messages GameStart", Assert.ThrowsAny<Exception>(() => host.Run(new GetMessages(), null, ("InGame", "Nope"))).Message);
        }

        [Fact]
        public void GetGameRefAddsTheGamesSeconds()
        {
            // Each time is the run's clock plus the game's seconds, checked within a 10-second
            // window. OutTimeCorrect lands about 30 s after the test started, from
            // potrv_timelimitsec.
            DateTime before = DateTime.Now;
            var outputs = org.Host().Run(new GetGameRef(), null, ("InGame", TriviaOrg.Name));
            Assert.Equal(org.Game.ToEntityReference(), outputs["OutGame"]);
            Assert.Equal("signup", outputs["OutForm"]);
            Assert.InRange((DateTime)outputs["OutTimeCorrect"] - before, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(40));
            Assert.InRange((DateTime)outputs["OutTimeIncorrect"] - before, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20));
            // An unknown game gives an empty pwr_game reference rather than an error.
            Assert.Equal(new EntityReference("pwr_game", Guid.Empty), org.Host().Run(new GetGameRef(), null, ("InGame", "Nope"))["OutGame"]);
        }

        /// <summary>
        /// The rule as the cases trace it, newest answer first: a latest 0 gives SurveyIncorrect
        /// (…03). Otherwise, a run of exactly three 1s gives …04, five gives …05 and ten gives
        /// PerfectScore (…06), while two gives SurveyCorrect (…02). For example, "1,1,1,1,1,0,1"
        /// counts five before the 0.
        /// </summary>
        [Theory]
        [InlineData("1,1,1", "m999350004")]
        [InlineData("1,1,1,1,1,0,1", "m999350005")]
        [InlineData("1,1,1,1,1,1,1,1,1,1", "m999350006")]
        [InlineData("1,1,0,1,1,1", "m999350002")]
        [InlineData("0,1,1,1", "m999350003")]
        public void NextQuestionMessageFollowsTheStreakNewestFirst(string indexes, string message)
        {
            // The i-th entry is made i minutes ago, so the first index in the string is the newest
            // answer.
            var responses = indexes.Split(',').Select((index, i) => org.Response(org.Lead, org.Game, int.Parse(index), i)).ToArray();
            Assert.Equal(message, org.Host(responses).Run(new GetNextQuestionMessage(), null, ("InLead", org.Lead.ToEntityReference()))["OutMessage"]);
        }

        [Fact]
        public void NextQuestionMessageForAContactOrNobody()
        {
            // Responses count only for the player they name. The contact's one correct answer
            // gives it SurveyCorrect, while the lead, with none, gets SurveyIncorrect. A run with
            // no player input at all is an error.
            Host host = org.Host(org.Response(org.Contact, org.Game, 1, 0));
            Assert.Equal("m999350002", host.Run(new GetNextQuestionMessage(), null, ("InContact", org.Contact.ToEntityReference()))["OutMessage"]);
            Assert.Contains("Neither a Lead nor a Contact", Assert.ThrowsAny<Exception>(() => host.Run(new GetNextQuestionMessage(), null)).Message);
            Assert.Equal("m999350003", host.Run(new GetNextQuestionMessage(), null, ("InLead", org.Lead.ToEntityReference()))["OutMessage"]);
            // In the reverse case, with the lead's answer only, the contact now gets
            // SurveyIncorrect.
            host = org.Host(org.Response(org.Lead, org.Game, 1, 0));
            Assert.Equal("m999350003", host.Run(new GetNextQuestionMessage(), null, ("InContact", org.Contact.ToEntityReference()))["OutMessage"]);
        }
    }

    public class PlayerTests
    {
        private readonly TriviaOrg org = new TriviaOrg();

        [Fact]
        public void SessionOfAPlayerOfAnotherGameSwitchesTheGame()
        {
            // The session points at the lead, whose pwr_game names a game other than the GameName
            // input.
            Entity session = Rec("potrv_boardsession", ("potrv_boardsessionoption", org.Lead.ToEntityReference()));
            Host host = org.Host(session);
            var outputs = host.Run(new CheckPhoneNumberPlaying(), session.ToEntityReference(), ("GameName", "Quiz Cup"), ("InPhoneNumber", "+15550001"));
            // Because the games differ, the lead is rewritten: pwr_game becomes the new name, the
            // correct-answer count goes back to 0 and the phone number input is stored.
            Assert.True((bool)outputs["OutUpdatePlayerField"]);
            Assert.True((bool)outputs["OutIsPlaying"]);
            Assert.True((bool)outputs["isLead"]);
            Entity lead = host.Service.Retrieve("lead", org.Lead.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal("Quiz Cup", lead["pwr_game"]);
            Assert.Equal(0, lead["potrv_countofcorrectanswers"]);
            Assert.Equal("+15550001", lead["potrv_lastphonenumber"]);
        }

        [Fact]
        public void SessionOfAPlayerOfTheSameGameFindsTheUnansweredSurvey()
        {
            Entity session = Rec("potrv_boardsession", ("potrv_boardsessionoption", org.Contact.ToEntityReference()));
            // An open survey activity for the same contact is what OutUnansweredSurvey returns;
            // without it, OutHasUnasnweredSurvey is false.
            Entity activity = Rec("posp_surveyactivity", ("potrv_boardsessionoption", org.Contact.ToEntityReference()));
            var outputs = org.Host(session, activity).Run(new CheckPhoneNumberPlaying(), session.ToEntityReference(), ("GameName", TriviaOrg.Name));
            Assert.True((bool)outputs["OutIsPlaying"]);
            Assert.False((bool)outputs["OutUpdatePlayerField"]);
            Assert.Equal(org.Contact.ToEntityReference(), outputs["OutContact"]);
            Assert.Equal(activity.ToEntityReference(), outputs["OutUnansweredSurvey"]);

            outputs = org.Host(session).Run(new CheckPhoneNumberPlaying(), session.ToEntityReference(), ("GameName", TriviaOrg.Name));
            Assert.False((bool)outputs["OutHasUnasnweredSurvey"]);
        }

        [Fact]
        public void SessionWithoutPlayerIsNotPlaying()
        {
            // A session with no player reference reports not playing and leaves OutLead null.
            Entity session = Rec("potrv_boardsession", ("potrv_name", "empty"));
            var outputs = org.Host(session).Run(new CheckPhoneNumberPlaying(), session.ToEntityReference(), ("GameName", TriviaOrg.Name));
            Assert.False((bool)outputs["OutIsPlaying"]);
            Assert.Null(outputs["OutLead"]);
        }

        [Fact]
        public void NextSurveyIsOneTheTriviaHasThatThePlayerHasNotAnswered()
        {
            // Two surveys carry this game's name with a suffix and one carries another game's, and
            // the lead has already answered the first.
            Entity[] surveys = { Rec("posp_survey", ("posp_triviagame", TriviaOrg.Name + " 1")), Rec("posp_survey", ("posp_triviagame", TriviaOrg.Name + " 2")),
                Rec("posp_survey", ("posp_triviagame", "Quiz Cup 1")) };
            Host host = org.Host(surveys.Append(org.Response(org.Lead, surveys[0], 1, 0)).ToArray());
            var lead = ("InLead", (object)org.Lead.ToEntityReference());
            var trivia = ("InTriviaName", (object)TriviaOrg.Name);
            // Both activities skip the answered survey and return the second; for "Quiz Cup",
            // GetNewSurvey finds nothing for this lead.
            Assert.Equal(surveys[1].ToEntityReference(), host.Run(new GetNextSurvey(), null, lead, trivia)["OutSurvey"]);
            Assert.Equal(surveys[1].ToEntityReference(), host.Run(new GetNewSurvey(), null, lead, trivia)["OutSurvey"]);
            Assert.Null(host.Run(new GetNewSurvey(), null, lead, ("InTriviaName", "Quiz Cup"))["OutSurvey"]);

            // Once the second survey is answered too, neither activity has a survey left to give
            // the lead.
            host.Service.Create(org.Response(org.Lead, surveys[1], 0, 0));
            Assert.Null(host.Run(new GetNextSurvey(), null, lead, trivia)["OutSurvey"]);
            Assert.Null(host.Run(new GetNewSurvey(), null, lead, trivia)["OutSurvey"]);
        }

        [Fact]
        public void WaitTimesAreTheSecondsOfThePlayersGame()
        {
            Host host = org.Host();
            // The wait is read from the game named by the player the run is on; for a lead with no
            // record the result falls back to 1.
            Assert.Equal(5, host.Run(new GetWaitCorrect(), org.Lead.ToEntityReference())["OutWaitCorrect"]);
            Assert.Equal(10, host.Run(new GetWaitIncorrect(), org.Contact.ToEntityReference())["OutWaitIncorrect"]);
            Assert.Equal(1, host.Run(new GetWaitCorrect(), new EntityReference("lead", Guid.NewGuid()))["OutWaitCorrect"]);
        }

        [Fact]
        public void SmsSenderIsTheLeadOrContactPlaying()
        {
            // The sms's sender decides between lead and contact, and OutGameName gives the
            // sender's game.
            Entity fromLead = Rec("pwr_sms", ("sender", org.Lead.ToEntityReference()));
            Entity fromContact = Rec("pwr_sms", ("sender", org.Contact.ToEntityReference()));
            Host host = org.Host(fromLead, fromContact);
            var outputs = host.Run(new GetSMSIsLead(), fromLead.ToEntityReference(), ("InSubject", "play"));
            Assert.True((bool)outputs["OutIsLead"]);
            Assert.True((bool)outputs["OutIsPlaying"]);
            Assert.Equal(TriviaOrg.Name, outputs["OutGameName"]);
            Assert.Equal(org.Lead.ToEntityReference(), outputs["OutLead"]);
            outputs = host.Run(new GetSMSIsLead(), fromContact.ToEntityReference(), ("InSubject", "play"));
            Assert.False((bool)outputs["OutIsLead"]);
            Assert.Equal(org.Contact.ToEntityReference(), outputs["OutContact"]);
            // Without InSubject, the same lead sender gets this error text in OutGameName, so the
            // subject is part of the check.
            Assert.Equal("GAME_ERROR. NOT A LEAD OR A CONTACT.", host.Run(new GetSMSIsLead(), fromLead.ToEntityReference())["OutGameName"]);
        }

        [Fact]
        public void EveryActivityNamesEachOutputOnce()
        {
            // Every CodeActivity in the trivia assembly is scanned. Distinct keeps first-seen
            // order, so the lists differ exactly when some Output name repeats.
            foreach (Type type in typeof(TriviaHelpers).Assembly.GetTypes().Where(t => typeof(CodeActivity).IsAssignableFrom(t)))
            {
                var names = type.GetProperties().Select(p => p.GetCustomAttribute<OutputAttribute>()?.Name).Where(n => n != null).ToList();
                Assert.Equal(names.Distinct(), names);
            }
        }
    }

    public class SleepTests
    {
        private readonly TriviaOrg org = new TriviaOrg();

        /// <summary>
        /// A daily schedule for this game whose start and end are the given hours from now;
        /// negative hours lie in the past.
        /// </summary>
        private Entity Schedule(double startHours, double endHours)
        {
            return Rec("powertrivia_daily_schedule", ("powertrivia_trivia_campaignid", org.Game.ToEntityReference()),
                ("powertrivia_scheduledstart", DateTime.UtcNow.AddHours(startHours)), ("powertrivia_scheduledend", DateTime.UtcNow.AddHours(endHours)));
        }

        private IDictionary<string, object> Sleep(params Entity[] records)
        {
            return org.Host(records).Run(new GetSleep(), null, ("InGame", TriviaOrg.Name));
        }

        [Fact]
        public void WithoutScheduleTheGameGoesOn()
        {
            // With no schedule the game goes on, and OutRescheduleTime stays at DateTime's
            // default.
            var outputs = Sleep();
            Assert.False((bool)outputs["OutGameOver"]);
            Assert.False((bool)outputs["OutRescheduleBool"]);
            Assert.Equal(default(DateTime), outputs["OutRescheduleTime"]);
        }

        [Fact]
        public void BeforeTheFirstScheduleReschedulesWithTheGameStartMessage()
        {
            // Before any window, play is rescheduled to the earlier start, about 24 hours ahead
            // rather than 48. The message is the GameStart text followed by the time.
            var outputs = Sleep(Schedule(24, 26), Schedule(48, 50));
            Assert.True((bool)outputs["OutRescheduleBool"]);
            Assert.StartsWith("m999350000 ,  Time: ", (string)outputs["OutRescheduleMessage"]);
            Assert.InRange((DateTime)outputs["OutRescheduleTime"] - DateTime.Now, TimeSpan.FromHours(23), TimeSpan.FromHours(24));
        }

        [Fact]
        public void InsideAScheduleThePlayGoesOnNow()
        {
            // Inside the window that began an hour ago there is no reschedule, and the time given
            // is now, to within a minute.
            var outputs = Sleep(Schedule(-48, -46), Schedule(-1, 1));
            Assert.False((bool)outputs["OutRescheduleBool"]);
            Assert.False((bool)outputs["OutGameOver"]);
            Assert.InRange(DateTime.Now - (DateTime)outputs["OutRescheduleTime"], TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void BetweenSchedulesReschedulesWithTheRescheduleMessage()
        {
            // Between a finished window and a later one, the reschedule uses the SurveyReschedule
            // text, m999350014.
            var outputs = Sleep(Schedule(-48, -46), Schedule(24, 26));
            Assert.True((bool)outputs["OutRescheduleBool"]);
            Assert.StartsWith("m999350014 ,  Time: ", (string)outputs["OutRescheduleMessage"]);
        }

        [Fact]
        public void AfterTheLastScheduleTheGameIsOverWithTheQueuesWonMessage()
        {
            // A game queue row for this game with powertrivia_won at 999350012; its
            // powertrivia_smsmessage becomes the closing message.
            Entity won = Rec("powertrivia_gamequeue", ("powertrivia_trivia_campaignid", org.Game.ToEntityReference()),
                ("powertrivia_won", 999350012), ("powertrivia_smsmessage", "We have a winner"));
            // Past the last window the game is over. The text comes from the won queue row, and
            // with no such row it is "Game Over".
            var outputs = Sleep(Schedule(-48, -46), won);
            Assert.True((bool)outputs["OutGameOver"]);
            Assert.Equal("We have a winner", outputs["OutRescheduleMessage"]);
            Assert.Equal("Game Over", Sleep(Schedule(-48, -46))["OutRescheduleMessage"]);
        }
    }
}
