/*
 * Agents report their health through OnAgentCheck as a grade from down (0) to up (100).
 */
namespace Welronix.Remote.AgentCheck
{
    public enum AgentStatus
    {
        down = 0,
        highload = 30,
        averageload = 50,
        lowload = 70,
        up = 100
    }

    public interface IAgent
    {
        AgentStatus OnAgentCheck();
    }
}
