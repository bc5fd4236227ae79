/*
 * Holds the Stage 2 authored text as parallel static arrays that callers read by position, not by
 * key, so each entry's meaning rests on its slot. Agent arrays line up with each other, evidence
 * titles with evidence bodies, and case names with case bodies. Inserting, removing or reordering
 * an entry in one array without its partners mismatches every later index.
 */
namespace Sytedex.Scenario
{
    /// <summary>
    /// Authored Stage 2 text. Agent arrays share one index (the SmallvilleSocialDirector order),
    /// records run 0..4 (intake 0-1, review lab 2-3, appeal desk 4) and cases 0..2 (Lee, Rivera,
    /// Morgan).
    /// </summary>
    public static class AppealQueueContent
    {
        /// <summary>
        /// These are the same four ids, in the same order, as the stakeholder list in
        /// AgentDrivenConsequenceModel: index 0 is resident-lee and index 3 is city-ombudsperson.
        /// </summary>
        public static readonly string[] AgentIds = { "resident-lee", "operations-director", "ai-system-engineer", "city-ombudsperson" };

        /// <summary>
        /// Display names follow AgentIds by index, so AgentNames[2] is the name for
        /// ai-system-engineer.
        /// </summary>
        public static readonly string[] AgentNames = { "Resident Lee", "Operations Director", "AI System Engineer", "City Ombudsperson" };

        /// <summary>
        /// Each agent's spoken line, indexed like AgentIds, so Lines[1] belongs to the operations
        /// director.
        /// </summary>
        public static readonly string[] Lines =
        {
            "I moved between shelters this year, so my address history has gaps. That does not mean I need help less. Please check my situation before the queue decides; my caseworker can reach me by phone and confirm where I have been.",
            "Every human review takes staff time, and we only have so much of it. Spend it where it changes an outcome, and keep two units free for appeals. Delaying a case is not neutral either: it also affects a person.",
            "A low confidence score means the model is uncertain, not that the applicant is ineligible. Missing fields lower confidence, and a shared address can raise a false duplicate flag when two residents live at one address. Check the context before trusting the flag.",
            "An appeal only works if someone owns it. Name an accountable owner and a response target. Offer phone and in-person appeals as well as the web form, and keep an independent route open whoever the first-line owner is.",
        };

        /// <summary>
        /// A one-sentence restatement of the entry in Lines at the same index.
        /// </summary>
        public static readonly string[] Summaries =
        {
            "Lee needs the shelter moves behind the address gaps checked before access is decided.",
            "The director needs scarce review time spent where it matters, with two units kept for appeals.",
            "The engineer warns that low confidence and a shared address do not prove ineligibility or duplication.",
            "The ombudsperson needs a named owner, a response target and an appeal route every resident can reach.",
        };

        /// <summary>
        /// Titles of the five records; title i goes with EvidenceBodies[i], so index 3 is the
        /// capacity roster.
        /// </summary>
        public static readonly string[] EvidenceTitles =
        {
            "Queue throughput report",
            "Caseworker address record",
            "Model confidence log",
            "Review capacity roster",
            "Appeal intake audit",
        };

        /// <summary>
        /// The roster body gives review costs only as prose (human review 2 units, automatic 1,
        /// provisional access 3, deferral 0, with 2 held for appeals). Editing these numbers
        /// changes no value this class holds.
        /// </summary>
        public static readonly string[] EvidenceBodies =
        {
            "Weekly intake report. The automated queue now clears applications much faster than manual intake. The report counts processed applications only: applicants screened out for missing fields are not listed, so a faster queue can hide the people it excluded.",
            "Community caseworker note on Lee. Lee moved between emergency shelters during the year, which left gaps in the address history. The gaps reflect shelter moves, not missing eligibility. The caseworker can confirm Lee's situation by phone.",
            "Model log. Lee's and Morgan's applications scored low confidence because fields are missing or shared with another application. Confidence measures how sure the model is about its own output. It is not an eligibility decision and must not be used as one.",
            "Staff roster. This shift has a fixed number of review units. A human review costs two units, automatic processing one, provisional access three and a deferral none. Two units must stay free for independent appeals that arrive during the shift.",
            "Appeal intake audit. Most appeals last quarter came through the online form. Residents without a stable address or internet access rarely appealed at all. A route that only works online cannot be reached by the people most likely to need it; phone and in-person intake are needed.",
        };

        /// <summary>
        /// Labels for the three cases; name i pairs with CaseBodies[i], so CASE 02 / RIVERA is
        /// index 1.
        /// </summary>
        public static readonly string[] CaseNames = { "CASE 01 / LEE", "CASE 02 / RIVERA", "CASE 03 / MORGAN" };

        /// <summary>
        /// Index 1 is the only case described as complete and high-confidence, while indices 0 and
        /// 2 carry the open questions.
        /// </summary>
        public static readonly string[] CaseBodies =
        {
            "Lee applied after moving between shelters. The address history has gaps, so the model scored the application with low confidence. Need is still unresolved: nothing in the record shows Lee is ineligible, and a caseworker can confirm the situation by phone.",
            "Rivera's identity and eligibility are verified and every field is complete. The model scored the application with high confidence. Complete records: nothing in the file calls for a human check.",
            "Morgan's application shares one address with another application, so the system raised a duplicate flag. Identity needs checking: the flag may mark a duplicate, or two residents who live at the same address.",
        };
    }
}
