/*
 * Finds trivia game records and their messages through an IOrganizationService, for use by
 * workflow activities. A game is matched on its pwr_name. The name is either passed in directly or
 * read from the pwr_game text field of a lead or contact record. The getGame overloads differ only
 * in where the name comes from and which columns come back. The message methods first resolve the
 * game's id and then query pwr_message rows linked to it, optionally narrowed by type. No state is
 * shared between calls, and GetGameRef is the only lookup that returns null rather than throwing
 * when no game matches.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk;
using System.Activities;

namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    public class TriviaHelpers
    {
        /// <summary>
        /// Text of the not-found exception thrown by every lookup here except GetGameRef; the
        /// wording covers both a missing game and one the calling user cannot read.
        /// </summary>
        private const string GameNotFound = "The game you entered does not exist, or you do not have access to that game.";

        public TriviaHelpers()
        { }

        /// <summary>
        /// Makes two round trips: it reads only pwr_game from the given record, then queries games
        /// by that name and returns the caller's chosen columns.
        /// </summary>
        public static Entity getGame(EntityReference LeadOrContact, ColumnSet cols, IOrganizationService service)
        {
            //Creating Entity reference get correct game
            ColumnSet colsLeadOrContact = new ColumnSet();
            colsLeadOrContact.AddColumn("pwr_game");
            // The reference's own LogicalName is used, so this works for any record type that has
            // a pwr_game attribute.
            var leadOrContactRecord = service.Retrieve(LeadOrContact.LogicalName, LeadOrContact.Id, colsLeadOrContact);
            var gameName = leadOrContactRecord.GetAttributeValue<string>("pwr_game");

            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");
            query.ColumnSet = cols;

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            // NoLock lets the read skip waiting on database locks, so it may see data that is not
            // yet committed.
            query.NoLock = true;

            // Zero matches throw with GameNotFound. No sort order is set, so if several games
            // share a name, which one is returned is not fixed.
            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new Exception(GameNotFound);

            return game;
        }

        /// <summary>
        /// Same two-step lookup as the overload above, but returns every column of the game.
        /// </summary>
        public static Entity getGame(EntityReference LeadOrContact, IOrganizationService service)
        {
            //Creating Entity reference get correct game
            ColumnSet colsLeadOrContact = new ColumnSet();
            colsLeadOrContact.AddColumn("pwr_game");
            var leadOrContactRecord = service.Retrieve(LeadOrContact.LogicalName, LeadOrContact.Id, colsLeadOrContact);
            var gameName = leadOrContactRecord.GetAttributeValue<string>("pwr_game");

            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");
            query.ColumnSet = new ColumnSet(true);

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new Exception(GameNotFound);

            return game;
        }

        /// <summary>
        /// Takes the game name directly, so only the single game query is made.
        /// </summary>
        public static Entity getGame(string gameName, ColumnSet cols, IOrganizationService service)
        {
            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");
            query.ColumnSet = cols;

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new Exception(GameNotFound);

            return game;
        }

        /// <summary>
        /// Name-based lookup that returns every column.
        /// </summary>
        public static Entity getGame(string gameName, IOrganizationService service)
        {
            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");
            query.ColumnSet = new ColumnSet(true);

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new Exception(GameNotFound);

            return game;
        }

        /// <summary>
        /// No ColumnSet is assigned because only the Id and LogicalName of the result are read.
        /// </summary>
        public static EntityReference GetGameRef(string gameName, IOrganizationService service)
        {
            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault();
            // A missing game yields null here, so callers must check the result instead of
            // catching an exception.
            if (game == null)
                return null;
            // Builds a new reference from the retrieved row, so LogicalName will be pwr_game.
            EntityReference gameRef = new EntityReference { Id = game.Id, LogicalName = game.LogicalName };

            return gameRef;
        }


        /// <summary>
        /// Makes three calls in order: it reads the record's pwr_game name, finds that game's id,
        /// then queries its messages. A messageType of 0 returns messages of every type.
        /// </summary>
        public static DataCollection<Entity> getMessages(EntityReference LeadOrContact, IOrganizationService service, int messageType)
        {
            //Creating Entity reference get correct game
            ColumnSet colsLeadOrContact = new ColumnSet();
            colsLeadOrContact.AddColumn("pwr_game");
            var leadOrContactRecord = service.Retrieve(LeadOrContact.LogicalName, LeadOrContact.Id, colsLeadOrContact);
            var gameName = leadOrContactRecord.GetAttributeValue<string>("pwr_game");

            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");
            
            // Only the id is needed to filter the messages.
            query.ColumnSet = new ColumnSet("pwr_gameid");

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var game = service.RetrieveMultiple(query).Entities.FirstOrDefault() ?? throw new Exception(GameNotFound);

            //Retrieve messages corresponding with a specific game
            var queryMessages = new QueryExpression("pwr_message");
            // Each returned message carries its id, type and text columns.
            queryMessages.ColumnSet = new ColumnSet("pwr_messageid", "pwr_messagetype", "pt_messagetext");


            var filterMessages = new FilterExpression();
            filterMessages.AddCondition("pwr_gameid", ConditionOperator.Equal, game.Id);
            // Conditions in one FilterExpression are ANDed by default. For example, messageType 2
            // keeps only messages of this game with type 2, while 0 adds no type condition.
            if (messageType!=0)
                filterMessages.AddCondition("pwr_messagetype", ConditionOperator.Equal, messageType);

            queryMessages.Criteria.AddFilter(filterMessages);
            queryMessages.NoLock = true;

            var messages = service.RetrieveMultiple(queryMessages).Entities;

            return messages;
        }

        //Retrieves the messages of a game given its name instead of an Entity Reference of a Contact or Lead
        public static DataCollection<Entity> getGameMessages(string gameName, IOrganizationService service, int messageType)
        {
            //Retrieve game given a game name
            var query = new QueryExpression("pwr_game");

            // Same game-then-messages lookup as getMessages, starting from a name, with only the
            // id requested.
            query.ColumnSet = new ColumnSet("pwr_gameid");

            var filter = new FilterExpression();
            filter.AddCondition("pwr_name", ConditionOperator.Equal, gameName);

            query.Criteria.AddFilter(filter);
            query.NoLock = true;

            var gameResult = service.RetrieveMultiple(query).Entities;

            // The not-found check sits outside the try, so this exception reaches the caller with
            // its own message instead of the generic one below.
            if(gameResult.Count < 1)
            {
                throw new Exception(GameNotFound);
            }

            // Any exception from the message query is replaced by the generic retry message.
            try
            {
                // When several games share the name, the first row returned is used.
                var game = gameResult[0];

                //Retrieve messages corresponding with a specific game
                var queryMessages = new QueryExpression("pwr_message");
                queryMessages.ColumnSet = new ColumnSet("pwr_messageid", "pwr_messagetype", "pt_messagetext");


                var filterMessages = new FilterExpression();
                filterMessages.AddCondition("pwr_gameid", ConditionOperator.Equal, game.Id);
                if (messageType != 0)
                    filterMessages.AddCondition("pwr_messagetype", ConditionOperator.Equal, messageType);
                queryMessages.Criteria.AddFilter(filterMessages);
                queryMessages.NoLock = true;

                var messagesCollection = service.RetrieveMultiple(queryMessages).Entities;

                return messagesCollection;
            }
            catch
            {
                throw new Exception("There was an issue retrieving messages from this game. Please try again.");
            }
        }


    }
}
