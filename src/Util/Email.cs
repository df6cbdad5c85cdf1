/*
 * Mails one message from the configured sender to destinatario, attaching the file at path anexo
 * when one is given; SmtpClient takes its host and port from the same mailSettings section. A
 * failure here, including a missing section or an unreadable attachment, is logged with the
 * subject instead of being thrown to the caller.
 */
using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

namespace Daldeno.Util
{
    /// <summary>
    /// Sends the service's mails through the server, port and sender of App.config's
    /// system.net/mailSettings/smtp.
    /// </summary>
    public static class Email
    {
        public static void enviaEmailsSistema(string destinatario, string assunto, string mensagem, string anexo)
        {
            try
            {
                SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");

                using (MailMessage email = new MailMessage(smtp.From, destinatario, assunto, mensagem))
                using (SmtpClient cliente = new SmtpClient())
                {
                    // A null or empty anexo sends the mail without an attachment.
                    if (!String.IsNullOrEmpty(anexo))
                        email.Attachments.Add(new Attachment(anexo));

                    cliente.Send(email);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Logger(LevelLog.info, "Erro ao enviar email '" + assunto + "': " + ex.Message);
            }
        }
    }
}
