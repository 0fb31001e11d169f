/*
 * Holds the sender login, server, recipient and content of one mail message as plain strings;
 * nothing here sends it or checks the values.
 */
namespace OBTETIX.CoreSIE
{
    public class Email
    {
        public string mail_from { get; set; }
        public string mail_password { get; set; }
        public string mail_server { get; set; }
        /// <summary>
        /// The port is kept as text, so a caller needing a number must parse it.
        /// </summary>
        public string mail_port { get; set; }
        public string display_name { get; set; }
        public string mail_to { get; set; }
        public string mail_subject { get; set; }
        public string mail_message { get; set; }
    }
}
