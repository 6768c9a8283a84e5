namespace BRINOFEN.Base.Services.Interfaces
{
    /// <summary>
    /// Interface IEmailService
    /// </summary>
    public interface IEmailService
    {
        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="recipients">The recipients.</param>
        void SendEmail(string body, string subject, string[] recipients);
    }
}
