using System.Linq;
using BRINOFEN.Base.Services.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(JALBEREX.Droid.EmailService))]
namespace JALBEREX.Droid
{
    /// <summary>
    /// Opens the phone's e-mail composer with the message filled in.
    /// </summary>
    public class EmailService : IEmailService
    {
        public void SendEmail(string body, string subject, string[] recipients)
        {
            Email.ComposeAsync(new EmailMessage
            {
                Subject = subject,
                Body = body,
                To = recipients.ToList()
            });
        }
    }
}
