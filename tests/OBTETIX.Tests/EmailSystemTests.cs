/*
 * Tests SendEmail's return value: empty when the server took the mail, the error message
 * otherwise.
 */
using System;
using System.IO;
using System.Linq;
using OBTETIX.CoreSIE;
using Xunit;

namespace OBTETIX.Tests
{
    /// <summary>
    /// Anonymous mode against the SMTP sink that .ci/services starts on localhost:25
    /// </summary>
    public class EmailSystemTests
    {
        private static Email Mail(string server, string subject)
        {
            return new Email { mail_from = "sie@localhost", mail_to = "dms@localhost", mail_server = server, mail_subject = subject, mail_message = "<div>error report</div>" };
        }

        [Fact]
        public void SendEmail_hands_the_mail_to_the_server()
        {
            string subject = "SIE Error " + Guid.NewGuid();
            Assert.Equal("", new EmailSystem().SendEmail(Mail("localhost", subject), true));
            // The sink stores each mail as a file in this folder; the GUID in the subject picks
            // out this test's mail.
            Assert.Contains(Directory.GetFiles("/var/tmp/obtetix/mail/new"), f => File.ReadAllText(f).Contains(subject));
        }

        [Fact]
        public void SendEmail_without_a_server_answers_the_error()
        {
            Assert.NotEqual("", new EmailSystem().SendEmail(Mail("127.0.0.2", "SIE Error"), true));
        }
    }
}
