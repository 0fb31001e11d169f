/*
 * Sends one email over SMTP and returns the exception message instead of throwing, with an empty
 * string on success.
 */
using System;
using System.Net.Mail;
using System.Net;

namespace OBTETIX.CoreSIE
{
    public class EmailSystem
    {
        /// <summary>
        /// The default mode sends an HTML body over SSL to mail_server on mail_port, signing in
        /// with mail_from and mail_password. Anonymous mode sends a non-HTML body on port 25 with
        /// no credentials and no display name.
        /// </summary>
        public string SendEmail(Email mail,bool anonymous=false)
        {
            string error = "";
            try
            {
                if (!anonymous)
                {

                    MailMessage email = new MailMessage();
                    // MailAddressCollection.Add accepts a comma-separated list, so mail_to may
                    // hold several recipients.
                    email.To.Add(mail.mail_to);
                    email.From = new MailAddress(mail.mail_from,mail.display_name);
                    email.Subject = mail.mail_subject;
                    email.IsBodyHtml = true;
                    email.Body = mail.mail_message;

                    // mail_port must be numeric; otherwise Convert.ToInt32 throws and the message
                    // is returned through the catch block.
                    SmtpClient smtp = new SmtpClient(mail.mail_server, Convert.ToInt32(mail.mail_port));
                    NetworkCredential cred = new NetworkCredential(mail.mail_from, mail.mail_password);

                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = cred;
                    smtp.EnableSsl = true;
                    // Both the message and the client are disposed after Send, even when Send
                    // throws.
                    using (email)
                    using (smtp)
                    {
                        smtp.Send(email);
                    }
                }
                else
                {
                    MailMessage email = new MailMessage();
                    email.To.Add(mail.mail_to);
                    email.Subject = mail.mail_subject;
                    email.From = new MailAddress(mail.mail_from);
                    email.Body = mail.mail_message;

                    SmtpClient smtp = new SmtpClient(mail.mail_server);
                    // Anonymous mode ignores mail_port and always uses port 25.
                    smtp.Port = 25;
                    using (email)
                    using (smtp)
                    {
                        smtp.Send(email);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // The full exception, including its stack trace, goes to the console, while the
                // caller receives only the message.
                Console.WriteLine("Exception caught in process: {0}", ex.ToString());
            }

            return error;
        }
    }
}
