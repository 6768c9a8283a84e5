namespace BRINOFEN.Base.Messages
{
    /// <summary>
    /// Goes with a prompt that leads on to the free content; HasLogin tells whether a user is
    /// signed in for that load.
    /// </summary>
    public class InitialFreeContentLoadMessage
    {
        public bool HasLogin { get; set; }
    }
}
