/*
 * Starts the built program as a separate process in a temporary folder with rewritten settings,
 * waits for it to exit on its own, then checks the log, the HTML error report, the Backup and
 * Inbox folders, the FTP folder and the database. Start copies the binaries and writes the config,
 * AssertEnds bounds the run and requires exit code 0, and Line turns a vehicle from
 * DataSystemTests into one comma-separated file line. File names are built from random past dates,
 * so runs seldom meet names left by earlier ones.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using OBTETIX.CoreSIE;
using Xunit;

namespace OBTETIX.Tests
{
    /// <summary>
    /// OBTETIX.exe started as its users start it: under mono with MONO_IOMAP=all, in a folder of its own with its own
    /// settings, against the servers of .ci/services; each waits for the program to end by itself. V2Host.exe starts
    /// SIE_ControlV2 the same way.
    /// </summary>
    public class ProgramTests
    {
        private static readonly Random random = new Random();
        /// <summary>
        /// xUnit makes a new instance per test, so each test starts with its own empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "obtetix-" + Guid.NewGuid().ToString("N"));
        private readonly DataSystem data_sys = new DataSystem();
        private string error;
        /// <summary>
        /// Start saves the config as this name plus .config, so a test that sets V2Host.exe gets
        /// V2Host.exe.config.
        /// </summary>
        private string exe = "OBTETIX.exe";

        /// <summary>
        /// The log file is named after the current year and month as yyMM.
        /// </summary>
        private string Log => File.ReadAllText(Path.Combine(folder, "Log", "Log_" + DateTime.Now.ToString("yyMM") + ".txt"));
        private string Report => File.ReadAllText(Path.Combine(folder, "LogEmailError", "ErrorReport.html"));

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Inbox"));
        }

        private static string NewFileName()
        {
            // A date up to 10000 days back and a number 00 to 99 form STOCKINDATA_yyyyMMddNN.txt,
            // the dated name the program imports.
            return "STOCKINDATA_" + DateTime.Today.AddDays(-random.Next(10000)).ToString("yyyyMMdd") + random.Next(100).ToString("00") + ".txt";
        }

        private static string Line(IF_SIE_TEMP_TR v)
        {
            // Fields in the file's order, prices without their dot: 1070000.00 becomes 107000000.
            return string.Join(",", v.DEALER_ID, v.DELIVERY_NO, v.DELIVERY_DATE, v.VIN, v.COLOR_CODE, v.PRICELIST.Replace(".", ""),
                v.NETPRICE.Replace(".", ""), v.VATPRICE.Replace(".", ""), v.TOTPRICE.Replace(".", ""), v.TAX_NO, v.TAX_DATE,
                v.TAX_RECV_DATE, v.MODEL_CODE, v.DUEDATE, v.KEY_NO, v.ENGINE_NO);
        }

        /// <summary>
        /// Starts the program with the test output's exe.config, the settings given as key, value pairs
        /// </summary>
        private Process Start(params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // File.Copy throws on an existing file, so Start can run only once per test.
            foreach (string file in Directory.GetFiles(bin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith("_FORMAT.txt")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            XDocument config = XDocument.Load(Path.Combine(bin, "OBTETIX.exe.config"));
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Each pair sets the value of the one add element with that key; Single throws if
                // the key is missing or repeated, and an odd count of settings throws on
                // settings[i + 1].
                config.Descendants("add").Single(a => (string)a.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            }
            config.Save(Path.Combine(folder, exe + ".config"));

            var info = new ProcessStartInfo("mono", exe) { WorkingDirectory = folder, UseShellExecute = false };
            // MONO_IOMAP=all lets mono resolve Windows-style paths such as Inbox\ on this file
            // system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static void AssertEnds(Process program, int seconds)
        {
            using (program)
            {
                if (!program.WaitForExit(seconds * 1000))
                {
                    // Killing the program keeps it from outliving the failed test.
                    program.Kill();
                    Assert.Fail("the program is still running after " + seconds + " s");
                }
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void Folder_source_backs_up_imports_stocks_in_and_reports_the_refused()
        {
            string file = NewFileName(), inbox = Path.Combine(folder, "Inbox");
            IF_SIE_TEMP_TR good1 = DataSystemTests.Vehicle(file, 1), good2 = DataSystemTests.Vehicle(file, 2), late = DataSystemTests.Vehicle(file, 3);
            IF_SIE_TEMP_TR bad_price = DataSystemTests.Vehicle(file, 4);
            late.DUEDATE = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
            bad_price.NETPRICE = "10000x0.00";
            // a price that can't be converted is logged and the rows after it still go on
            File.WriteAllLines(Path.Combine(inbox, file), new[] { Line(bad_price), Line(good1), Line(good2), Line(late) });
            // This name isn't a stock-in file, so it must stay in Inbox while the data file moves
            // to Backup.
            File.WriteAllText(Path.Combine(inbox, "OTHER.txt"), "not a stock-in file");

            AssertEnds(Start("data_from", "Inbox\\", "auto_process", "ON", "auto_close_program", "ON"), 180);

            Assert.True(File.Exists(Path.Combine(folder, "Backup", file)));
            Assert.False(File.Exists(Path.Combine(inbox, file)));
            Assert.True(File.Exists(Path.Combine(inbox, "OTHER.txt")));
            Assert.Contains("VIN : " + good1.VIN + " Success", Log);
            Assert.True(data_sys.IsDuplicateVIN("DLR01", good1.VIN, out error));
            Assert.True(data_sys.IsDuplicateVIN("DLR01", good2.VIN, out error));
            // late is refused by the due-date check, logged with type S and listed in the report
            // with bad_price.
            Assert.False(data_sys.IsDuplicateVIN("DLR01", late.VIN, out error));
            DataTable logged = new Connection().Execute("SELECT ERROR_TYPE FROM IF_SIE_ERROR_LOG WHERE VIN='" + late.VIN + "'", out error);
            Assert.Equal("S", logged.Rows[0]["ERROR_TYPE"]);
            Assert.Contains(late.VIN, Report);
            Assert.Contains(bad_price.VIN, Report);
        }

        [Fact]
        public void A_file_whose_name_holds_no_date_ends_the_run_at_import_without_stock_in()
        {
            // No date in the name: the header insert fails and the run ends after import.
            string file = "STOCKINDATA_1.txt";
            File.WriteAllLines(Path.Combine(folder, "Inbox", file), new[] { Line(DataSystemTests.Vehicle(file, 1)) });

            AssertEnds(Start("data_from", "Inbox\\", "auto_process", "ON", "auto_close_program", "ON"), 120);

            Assert.Contains("Insert Data to table error", Log);
            Assert.DoesNotContain("Insert Data to table complete", Log);
            Assert.DoesNotContain("Insert Data to Stock", Log);
        }

        [Fact]
        public void Ftp_source_of_a_hidden_run_downloads_deletes_on_the_server_stocks_in_and_closes()
        {
            string file = NewFileName();
            IF_SIE_TEMP_TR vehicle = DataSystemTests.Vehicle(file, 1);
            File.WriteAllLines(FtpSystemTests.FtpFolder + file, new[] { Line(vehicle) });

            // hidden: the run closes itself at its end although auto_close_program is OFF
            AssertEnds(Start("data_from", "ftp", "check_size", "SV=DL", "show_program", "OFF", "auto_close_program", "OFF"), 120);

            Assert.True(File.Exists(Path.Combine(folder, "Backup", file)));
            Assert.False(File.Exists(FtpSystemTests.FtpFolder + file));
            Assert.Contains("VIN : " + vehicle.VIN + " Success", Log);
            Assert.True(data_sys.IsDuplicateVIN("DLR01", vehicle.VIN, out error));
        }

        [Theory]
        [InlineData("OBTETIX.exe")]
        [InlineData("V2Host.exe")]
        public void Ftp_file_that_never_downloads_stays_on_the_server_and_the_next_file_still_downloads(string exe)
        {
            this.exe = exe;
            string day = DateTime.Today.AddDays(-random.Next(10000)).ToString("yyyyMMdd");
            string unreadable = "STOCKINDATA_" + day + "01.txt", file = "STOCKINDATA_" + day + "02.txt";
            IF_SIE_TEMP_TR vehicle = DataSystemTests.Vehicle(file, 1);
            File.WriteAllLines(FtpSystemTests.FtpFolder + unreadable, new[] { Line(DataSystemTests.Vehicle(unreadable, 1)) });
            File.WriteAllLines(FtpSystemTests.FtpFolder + file, new[] { Line(vehicle) });
            // chmod 000 takes every permission off the first file; the finally block removes it so
            // later runs don't meet it.
            Process.Start("chmod", "000 " + FtpSystemTests.FtpFolder + unreadable).WaitForExit();
            try
            {
                // every download of the first file fails (the FTP user may not read it): 11 tries, 10 s apart
                AssertEnds(Start("data_from", "ftp", "check_size", "SV>=DL"), 240);

                Assert.True(File.Exists(FtpSystemTests.FtpFolder + unreadable));
                Assert.False(File.Exists(FtpSystemTests.FtpFolder + file));
                Assert.Contains("VIN : " + vehicle.VIN + " Success", Log);
            }
            finally
            {
                File.Delete(FtpSystemTests.FtpFolder + unreadable);
            }
        }

        [Fact]
        public void V2_imports_and_stocks_in_past_a_refused_header_and_a_bad_price_and_leaves_the_window_to_time_out()
        {
            exe = "V2Host.exe";
            // Month 13 isn't a valid month, so this file's header is refused: with random 42 the
            // name holds the year, then 1342, then 01.
            string file = NewFileName(), no_date = "STOCKINDATA_" + DateTime.Today.Year + "13" + random.Next(10, 99) + "01.txt";
            IF_SIE_TEMP_TR good = DataSystemTests.Vehicle(file, 2);
            // each bad price waits 10 s: the run takes longer than the one-minute time_out
            string[] lines = Enumerable.Range(1, 9).Select(i => i == 2 ? Line(good) : Line(DataSystemTests.Vehicle(file, i)).Replace(",WHT,", ",WHT,x")).ToArray();
            File.WriteAllLines(FtpSystemTests.FtpFolder + file, lines);
            File.WriteAllLines(FtpSystemTests.FtpFolder + no_date, new[] { Line(DataSystemTests.Vehicle(no_date, 1)) });

            AssertEnds(Start("data_from", "ftp", "auto_close_program", "OFF", "time_out", "1"), 150);

            Assert.Contains("Error Insert IF_SIE_TEMP_HD", Log);
            Assert.Contains("VIN : " + good.VIN + " Success", Log);
            Assert.Contains("Timeout Expired", Log);
            Assert.DoesNotContain("SIE Interfac end", Log);
        }

        [Fact]
        public void Ftp_down_logs_and_reports_a_connection_error()
        {
            // Nothing listens on port 2199, so the connection fails.
            AssertEnds(Start("data_from", "ftp", "ftp_port", ":2199", "connect_ftp_fail", "1"), 120);

            Assert.Contains("Connect Ftp Fail", Report);
            Assert.Contains("Unable to connect", Report);
            Assert.Contains("Not Found File Data", Log);
        }

        [Fact]
        public void Start_button_runs_the_collection_when_auto_process_is_off()
        {
            Process program = Start("data_from", "Inbox\\", "auto_process", "OFF");
            // Waits for the window, then clicks a point given as fractions of its width and
            // height, so it lands at the same place for any window size.
            Process.Start("bash", "-c \"w=$(xdotool search --sync --name '^SIE_Control$' | head -1); eval $(xdotool getwindowgeometry --shell $w); sleep 1;"
                + " xdotool mousemove --window $w $((WIDTH - WIDTH * 45 / 688)) $((HEIGHT * 22 / 362)) click 1\"").WaitForExit(30000);

            AssertEnds(program, 60);
            Assert.Contains("Not Found File Data", Log);
        }

        [Fact]
        public void Without_auto_process_the_window_closes_itself_at_time_out()
        {
            // No data_from is set and nothing starts the run, so the one-minute time_out alone
            // ends the program.
            AssertEnds(Start("auto_process", "OFF", "auto_close_program", "OFF", "time_out", "1"), 150);

            Assert.Contains("Timeout Expired", Log);
            Assert.DoesNotContain("Download Start", Log);
        }
    }
}
