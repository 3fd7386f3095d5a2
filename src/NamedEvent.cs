/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace Agent.Messaging
{
    public class NamedEvent
    {
        public NamedEvent()
        {
        }
    }
}
