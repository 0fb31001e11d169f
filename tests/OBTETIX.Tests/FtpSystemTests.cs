/*
 * Tests FtpSystem's list, size, download and delete against a live server, placing and checking
 * files through the folder the server serves.
 */
using System;
using System.IO;
using System.Linq;
using OBTETIX.CoreSIE;
using Xunit;

namespace OBTETIX.Tests
{
    /// <summary>
    /// Against the vsftpd that .ci/services starts on localhost:2121
    /// </summary>
    public class FtpSystemTests
    {
        /// <summary>
        /// The local folder behind the server's /SIE/ path; ProgramTests writes its FTP input files
        /// here too.
        /// </summary>
        public const string FtpFolder = "/var/tmp/obtetix/ftp/SIE/";

        [Fact]
        public void Lists_sizes_downloads_and_deletes_a_file()
        {
            string name = "FTPTEST_" + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(FtpFolder + name, "0123456789");
            var ftp = new FtpSystem("ftp://localhost:2121/SIE/", "sie", "sie");
            string local = Path.Combine(Path.GetTempPath(), name), error;

            Assert.Contains(name, ftp.getFileList().Select(f => f.fName));
            // The size is the byte count of the ten characters written.
            Assert.Equal(10, ftp.FtpFileSize(name));
            Assert.True(ftp.download(name, local, out error), error);
            Assert.Equal("0123456789", File.ReadAllText(local));
            Assert.True(ftp.delete(name, out error), error);
            Assert.False(File.Exists(FtpFolder + name));

            // After the delete, download fails with the server's 550 reply in error, and a second
            // delete fails too.
            Assert.False(ftp.download(name, local, out error));
            Assert.Contains("550", error);
            Assert.False(ftp.delete(name, out error));
        }

        [Fact]
        public void A_list_from_a_port_where_no_server_listens_throws()
        {
            Assert.ThrowsAny<Exception>(() => new FtpSystem("ftp://localhost:2199/SIE/", "sie", "sie").getFileList());
        }
    }
}
