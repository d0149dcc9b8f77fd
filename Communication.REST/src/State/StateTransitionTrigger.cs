namespace Communication.REST.State
{
    /// <summary>
    /// Key of the transition table: an event arriving in a state.
    /// </summary>
    internal readonly record struct StateTransitionTrigger(State State, Event Event);
}
