/*
 * Collects the constants that the trivia workflow activities share: the pwr_messagetype codes that
 * pick a game's message, and the entity and attribute names of a game's answer records. The
 * classes hold no state. Each one groups a single name or a set of related codes.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows
{
    /// <summary>The pwr_messagetype values of a game's messages.</summary>
    public static class PowerTrivia_MessageType
    {
        /// <summary>
        /// In the tests, a game holds one pwr_message per type, and the message's pt_messagetext is
        /// the text an activity returns for that type.
        /// </summary>
        public const int GameStart = 999350000;
        public const int SurveyInitial = 999350001;
        /// <summary>
        /// SurveyCorrect and SurveyIncorrect are the follow-up messages after an answer; longer
        /// streaks pick other types, as the streak tests show.
        /// </summary>
        public const int SurveyCorrect = 999350002;
        public const int SurveyIncorrect = 999350003;
        public const int PerfectScore = 999350006;
        public const int UserAlreadyPlaying = 999350007;
        public const int Wait = 999350008;
        public const int ScoreNotEnoughPoints = 999350009;
        public const int GameOver = 999350010;
        public const int WebformInitialMessage = 999350011;
        public const int SurveyReschedule = 999350014;
    }

    /// <summary>
    /// In the tests, leads and contacts hold the game's name as text in pwr_game, and that name
    /// matches the pwr_name of a pwr_game record.
    /// </summary>
    public static class TriviaRegardingObjectType
    {
        /// <summary>The player's game, read as text.</summary>
        public const string PrimaryIdAttribute = "pwr_game";

        /// <summary>The game's name, read from the game record.</summary>
        public const string GameAttribute = "pwr_name";
    }

    public static class TriviaResponseEntityType
    {
        /// <summary>
        /// Each answer a player gives is a posp_triviasurvey record; the classes below name its
        /// fields.
        /// </summary>
        public const string EntityLogicalName = "posp_triviasurvey";
    }

    public static class TriviaResponseRegarding
    {
        /// <summary>
        /// In the tests' records this holds a reference to the player, a lead or a contact.
        /// </summary>
        public const string LogicalName = "posp_triviagameid";
    }

    public static class TriviaResponseAnswer
    {
        /// <summary>
        /// In the tests' records this holds a reference to the answered survey, not a contact.
        /// </summary>
        public const string LogicalName = "posp_contactid";
    }

    public static class TriviaResponseGame
    {
        /// <summary>
        /// Holds the game's name as text.
        /// </summary>
        public const string LogicalName = "posp_triviagame";
    }

    public static class TriviaResponseIndex
    {
        /// <summary>
        /// In the tests this is 1 for a correct answer and 0 for a wrong one; the run of 1s decides
        /// the next message type.
        /// </summary>
        public const string LogicalName = "posp_index";
    }

    public static class TriviaResponseTrivia
    {
        /// <summary>
        /// Answers are ordered by this creation time, newest first, when the streak is counted.
        /// </summary>
        public const string LogicalName = "createdon";
    }

    public static class TriviaTemplateDescription
    {
        /// <summary>
        /// The text attribute of a pwr_message record, as the tests build them.
        /// </summary>
        public const string LogicalName = "pt_messagetext";
    }
}
