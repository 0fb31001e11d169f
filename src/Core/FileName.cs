/*
 * Wraps one file name in a property; FtpSystem.getFileList returns a list of these.
 */
namespace OBTETIX.CoreSIE
{
    public class FileName
    {
        public string fName { get; set; }
    }
}
