namespace Oblera.Windows.Agent {
    /// <summary>
    /// Target of the "health" channel: a call of a method every object has shows that the agent
    /// answers.
    /// </summary>
    public class Health {
    }
}
