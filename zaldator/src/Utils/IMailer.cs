/*
 * Declares sending a MimeKit message with its text body and incidence flag.
 */
namespace zaldator
{
    public interface IMailer
    {
        void SendMail(MimeKit.MimeMessage missatge, MimeKit.TextPart cos, bool esIncidencia);
    }
}
