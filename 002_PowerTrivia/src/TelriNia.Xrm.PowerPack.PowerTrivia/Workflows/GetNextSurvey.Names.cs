/*
 * Gives GetNextSurvey two private names used in survey lookups: the survey entity's logical name
 * and the attribute that the tests' survey records hold their trivia name in.
 */
namespace TelriNia.Xrm.PowerPack.PowerTrivia.Workflows {
    
    
    public partial class GetNextSurvey {
        
        private const string TriviaSurveyRegardingLogicalName = "posp_survey";
        
        private const string TriviaSurveyRegardingName = "posp_triviagame";
    }
}
