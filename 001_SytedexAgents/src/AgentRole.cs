/*
 * Lists the school roles an agent profile can take.
 */
namespace Sytedex.Agents
{
    public enum AgentRole
    {
        Student,
        Teacher,
        Principal,
        Counselor,
        Staff
    }
}
