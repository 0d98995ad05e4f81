/*
 * Attaches the given body to the message and sends it over plain SMTP, with no TLS, to the host
 * and port in Constants, opening a new connection for each mail.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

[assembly: Xamarin.Forms.Dependency(typeof(zaldator.MailerSMTP))]
namespace zaldator
{
    /// <summary>
    /// Sends the app's mails to the SMTP server in Constants.
    /// </summary>
    public class MailerSMTP : IMailer
    {
        public void SendMail(MimeMessage missatge, TextPart cos, bool esIncidencia)
        {
            // The caller's own message object gets this body.
            missatge.Body = cos;
            using (SmtpClient client = new SmtpClient())
            {
                client.Connect(Constants.hostSMTP, Constants.portSMTP, SecureSocketOptions.None);
                client.Send(missatge);
                client.Disconnect(true);
            }
        }
    }
}
