/*
 * Declares the school day phases used as schedule keys, the emotions an agent state can hold, and
 * the activities an agent can be doing.
 */
namespace Sytedex.Agents
{
    public enum SchoolDayPhase
    {
        Arrival,
        HallwayTransition,
        ClassroomActivity,
        CounselorOrAdminEvent,
        Dismissal
    }

    public enum EmotionalState
    {
        Neutral,
        Calm,
        Anxious,
        Defensive,
        Frustrated,
        Relieved,
        Distressed,
        Hopeful
    }

    public enum AgentActivity
    {
        Idle,
        Walking,
        Talking,
        Sitting,
        LookingAtPlayer,
        ScriptedEvent
    }
}
