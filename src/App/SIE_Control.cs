/*
 * Moves stock-in text files from an FTP server or a local folder into a backup folder, loads their
 * rows into temporary header and detail tables, and then posts each detail row to stock through
 * DataSystem, logging the rows it rejects. The work runs as a chain of BackgroundWorkers: the
 * download worker fills list_file_name, its completion starts the import worker when that list is
 * non-empty, and the import completion starts the stock worker, whose completion prints a timing
 * summary. A separate timeout worker, started at load, cancels whichever workers are busy and
 * closes the form once the configured minutes pass. Progress reported with percentage 1 is an
 * error, shown in red and appended to a monthly log file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using OBTETIX.CoreSIE;

namespace OBTETIX
{
    public partial class SIE_Control : Form
    {

        #region Field

        /// <summary>
        /// Folder prefix for the monthly log; LogFile appends "Log_" straight to it, so the setting
        /// needs its own trailing separator.
        /// </summary>
        private string path_log;
        /// <summary>
        /// Folder that downloaded or copied files are saved into; file names are joined to it by
        /// plain concatenation.
        /// </summary>
        private string path_backup;
        /// <summary>
        /// The FTP address is built as host + port + path with nothing in between, so these
        /// settings must carry their own separators, for example a port value such as ":21".
        /// </summary>
        private string ftp_host;
        private string ftp_user;
        private string ftp_pass;
        private string ftp_port;
        private string ftp_path;
        /// <summary>
        /// Compared with the exact, case-sensitive text "ON" in AutoClose; load and Start force it
        /// to "ON" when show_program is "OFF".
        /// </summary>
        private string auto_close;
        /// <summary>
        /// Full path of the format file handed to GetTextData: the executable's folder concatenated
        /// with the fileCsvFormat setting, which therefore needs a leading separator.
        /// </summary>
        private string path_fileCsvFormat;
        /// <summary>
        /// Either "ftp" in any letter case, which selects the FTP branch, or a folder prefix that
        /// file names are appended to directly.
        /// </summary>
        private string data_from;
        /// <summary>
        /// Only the exact text "ON" turns on the flag passed as the second argument to SendEmail.
        /// </summary>
        private string anonymous;
        /// <summary>
        /// "OFF" skips asking the server for the size, so ftp_size stays 0; "SV&gt;=DL",
        /// "SV&lt;=DL" and "SV=DL" choose how the server size must compare with the saved size; any
        /// other value accepts every download. The directory branch ignores it and requires equal
        /// sizes.
        /// </summary>
        private string check_size;
        /// <summary>
        /// Passes the download loop may still try after exceptions; loaded from connect_ftp_fail
        /// when the download worker starts and again after each file is saved and removed from the
        /// source, and forced to 0 when the source has no files.
        /// </summary>
        private int reconnect;

        /// <summary>
        /// Shared text helper; LogFile and both download branches replace it with a new instance,
        /// and the import worker uses whichever instance the field holds at that moment.
        /// </summary>
        private TextSystem txt_sys;
        private FtpSystem ftp;
        private DataSystem data_sys;
        /// <summary>
        /// Names of files saved to the backup folder with an accepted size during the current
        /// download run; the import and stock workers walk this list, and an empty list ends the
        /// chain after the download step.
        /// </summary>
        private List<FileName> list_file_name;
        /// <summary>
        /// Set when a run begins; the timeout worker rereads it on each poll and the stock
        /// completion uses it for the elapsed-time summary.
        /// </summary>
        private DateTime program_start;
        private DateTime program_end;

        /// <summary>
        /// auto_process "ON" starts the download as soon as the form loads; show_program "OFF"
        /// hides the form and forces automatic closing.
        /// </summary>
        private string auto_process;
        private string show_program;

        /// <summary>
        /// Built in Load and rebuilt in btn_start_Click; the first three form the processing chain
        /// and BG_Timeout limits how long it may run.
        /// </summary>
        private BackgroundWorker BG_FTP_WORK;
        private BackgroundWorker BG_IMPORTDATA_WORK;
        private BackgroundWorker BG_STOCK_WORK;
        private BackgroundWorker BG_Timeout;

        /// <summary>
        /// Seconds to sleep after most errors, multiplied by 1000 at each use; also the polling
        /// interval of the timeout worker.
        /// </summary>
        const int wait_error = 10;
        /// <summary>
        /// Cap on download and delete retries for a single file, counted in limited_count.
        /// </summary>
        const int limited_error = 10;
        /// <summary>
        /// Retry counter shared by the download and delete loops; it is set back to 0 after each
        /// loop so every file and step starts with a fresh count.
        /// </summary>
        int limited_count = 0;

        #endregion

        #region Custom Methods

        /// <summary>
        /// Only builds the controls; settings and workers are set up in SIE_Control_Load when the
        /// form loads.
        /// </summary>
        public SIE_Control()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Formats the current local time with the en-US culture, so the date and time separators
        /// and the Gregorian calendar don't depend on the machine's regional settings. In the
        /// default pattern hh is a 12-hour clock with no AM/PM marker.
        /// </summary>
        private string GetDateUS(string format = "dd/MM/yyyy hh:mm:ss")
        {
            System.Globalization.CultureInfo usCulture = new System.Globalization.CultureInfo("en-us");
            var now = DateTime.Now;
            return now.ToString(format, usCulture);
        }

        /// <summary>
        /// Turns a digit string with two implied decimal places into a decimal: "123456" becomes
        /// "1234.56" and then 1234.56. On failure it returns 0 and puts the exception message in
        /// error, which callers test for emptiness.
        /// </summary>
        private decimal ConvertDecimalFormat(string data, out string error)
        {
            error = "";
            try
            {
                int length = data.Length;
                // The point goes before the last two characters, so "05" gives ".05" (0.05). A
                // string shorter than two characters makes Insert throw, and a null one throws on
                // Length; both end up in the catch.
                data = data.Insert(length - 2, ".");
                // Convert.ToDecimal parses with the current thread culture.
                return Convert.ToDecimal(data);
            }
            catch (Exception ex)
            {
                // error is non-empty only on this path, which is how the stock worker tells a
                // failed conversion from a real zero.
                error = ex.Message;
                return 0.00M;
            }
        }

        /// <summary>
        /// Appends one message to a log file named from the two-digit year and month, so a new file
        /// starts each month; the folder is created first. It is called from the progress and
        /// completion handlers on the UI thread and replaces the shared txt_sys field.
        /// </summary>
        private void LogFile(string message)
        {
            txt_sys = new TextSystem();
            txt_sys.CreateDirectory(path_log);
            txt_sys.CreateAppendTextFile(path_log + "Log_" + GetDateUS("yyMM") + ".txt", message);
        }

        /// <summary>
        /// Gathers GetErrorData text for every name in list_file_name and appends it to the file
        /// named by the path_LogEmailError setting, creating the folder and the file when absent.
        /// Nothing is written when every lookup yields empty text. It returns an empty string on
        /// every path that completes.
        /// </summary>
        private string SendErrorMail()
        {
            string data = "", path_file = "";
            // A new DataSystem is made per file, and the texts are joined with no separator
            // between files.
            foreach (FileName file in list_file_name)
            {
                data_sys = new DataSystem();
                data += data_sys.GetErrorData(file.fName);
            }
            if (data != "")
            {
                path_file = ConfigurationManager.AppSettings["path_LogEmailError"];
                // The setting must contain a backslash: the folder is the text before the last
                // one, and with none LastIndexOf gives -1 and Substring throws.
                int index_split = path_file.LastIndexOf(@"\");
                string path_folder = path_file.Substring(0, index_split);
                if (!System.IO.Directory.Exists(path_folder))
                {
                    System.IO.Directory.CreateDirectory(path_folder);
                }
                // An existing file gets a line break before the new block so earlier content stays
                // on its own lines.
                if (System.IO.File.Exists(path_file))
                {
                    System.IO.File.AppendAllText(path_file, Environment.NewLine + data);
                }
                else
                {
                    System.IO.File.WriteAllText(path_file, data);
                }
            }
            return "";
        }

        /// <summary>
        /// Same file-writing steps as SendErrorMail, but the text comes from a single
        /// GetErrorConnectFtpData call instead of per-file lookups; the download worker calls it
        /// after recording a connection error.
        /// </summary>
        private string SendErrorConnectFtpMail()
        {
            string data = "", path_file = "";

            data_sys = new DataSystem();
            data += data_sys.GetErrorConnectFtpData();

            if (data != "")
            {
                path_file = ConfigurationManager.AppSettings["path_LogEmailError"];
                int index_split = path_file.LastIndexOf(@"\");
                string path_folder = path_file.Substring(0, index_split);
                if (!System.IO.Directory.Exists(path_folder))
                {
                    System.IO.Directory.CreateDirectory(path_folder);
                }
                if (System.IO.File.Exists(path_file))
                {
                    System.IO.File.AppendAllText(path_file, Environment.NewLine + data);
                }
                else
                {
                    System.IO.File.WriteAllText(path_file, data);
                }
            }
            return "";
        }

        /// <summary>
        /// Builds an Email from the mail settings and the given message and returns whatever text
        /// SendEmail returns.
        /// </summary>
        private string SendMail(string message)
        {
            var email_sys = new EmailSystem();
            var email = new Email();

            email.mail_from = ConfigurationManager.AppSettings["mail_from"];
            email.mail_password = ConfigurationManager.AppSettings["mail_password"];
            email.mail_server = ConfigurationManager.AppSettings["mail_server"];
            email.mail_port = ConfigurationManager.AppSettings["mail_port"];
            email.display_name = ConfigurationManager.AppSettings["display_name"];
            email.mail_to = ConfigurationManager.AppSettings["mail_to"];
            // The subject gets the current en-US timestamp after an underscore, so successive
            // mails differ in subject down to the second.
            email.mail_subject = ConfigurationManager.AppSettings["mail_subject"] + "_" + GetDateUS("dd/MM/yyyy hh:mm:ss");
            email.mail_message = message;

            // Only an exact "ON" in the anonymous setting passes true.
            return email_sys.SendEmail(email, anonymous == "ON");
        }

        /// <summary>
        /// Ends the application when auto_close is "ON"; otherwise the form stays open for another
        /// manual run.
        /// </summary>
        private void AutoClose()
        {
            if (auto_close == "ON")
            {
                Application.Exit();
                this.Close();
            }
            // Re-enabled on both paths, so when the form stays open the user can start a new run.
            btn_start.Enabled = true;
        }

        /// <summary>
        /// Puts the caret at the end of the text and scrolls to it, so the newest message is
        /// visible after each append.
        /// </summary>
        private void SetLastPositionDisplay()
        {
            int posSelect = txt_Display.Text.Length;
            txt_Display.Select(posSelect, 0);
            txt_Display.ScrollToCaret();
        }

        #endregion

        #region Event

        /// <summary>
        /// Reads the settings, builds the four workers with their handlers, records the start time
        /// and, when auto_process is "ON", begins the chain without user input. The timeout worker
        /// is started here whether or not processing begins, so the form closes after the
        /// configured minutes even if nobody presses Start.
        /// </summary>
        private void SIE_Control_Load(object sender, EventArgs e)
        {
            path_log = ConfigurationManager.AppSettings["path_Logfile"];
            path_backup = ConfigurationManager.AppSettings["path_backup"];

            ftp_host = ConfigurationManager.AppSettings["ftp_host"];
            ftp_user = ConfigurationManager.AppSettings["ftp_user"];
            ftp_pass = ConfigurationManager.AppSettings["ftp_pass"];
            ftp_port = ConfigurationManager.AppSettings["ftp_port"];
            ftp_path = ConfigurationManager.AppSettings["ftp_path"];
            auto_close = ConfigurationManager.AppSettings["auto_close_program"];
            auto_process = ConfigurationManager.AppSettings["auto_process"];
            show_program = ConfigurationManager.AppSettings["show_program"];
            data_from = ConfigurationManager.AppSettings["data_from"];
            anonymous = ConfigurationManager.AppSettings["anonymous"];
            check_size = ConfigurationManager.AppSettings["check_size"];

            path_fileCsvFormat = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + ConfigurationManager.AppSettings["fileCsvFormat"];

            // Each worker reports progress and supports cancellation; ProgressChanged and
            // RunWorkerCompleted are raised on the UI thread because RunWorkerAsync is called from
            // UI event handlers, which is what lets those handlers write to txt_Display.
            BG_FTP_WORK = new BackgroundWorker();
            BG_FTP_WORK.WorkerReportsProgress = true;
            BG_FTP_WORK.WorkerSupportsCancellation = true;
            BG_FTP_WORK.DoWork += new DoWorkEventHandler(BG_FTP_WORK_DoWork);
            BG_FTP_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_FTP_WORK_ProgressChanged);
            BG_FTP_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_FTP_WORK_RunWorkerCompleted);

            BG_IMPORTDATA_WORK = new BackgroundWorker();
            BG_IMPORTDATA_WORK.WorkerReportsProgress = true;
            BG_IMPORTDATA_WORK.WorkerSupportsCancellation = true;
            BG_IMPORTDATA_WORK.DoWork += new DoWorkEventHandler(BG_IMPORTDATA_WORK_DoWork);
            BG_IMPORTDATA_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_IMPORTDATA_WORK_ProgressChanged);
            BG_IMPORTDATA_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_IMPORTDATA_WORK_RunWorkerCompleted);

            BG_STOCK_WORK = new BackgroundWorker();
            BG_STOCK_WORK.WorkerReportsProgress = true;
            BG_STOCK_WORK.WorkerSupportsCancellation = true;
            BG_STOCK_WORK.DoWork += new DoWorkEventHandler(BG_STOCK_WORK_DoWork);
            BG_STOCK_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_STOCK_WORK_ProgressChanged);
            BG_STOCK_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_STOCK_WORK_RunWorkerCompleted);

            BG_Timeout = new BackgroundWorker();
            BG_Timeout.WorkerReportsProgress = true;
            BG_Timeout.WorkerSupportsCancellation = true;
            BG_Timeout.DoWork += new DoWorkEventHandler(BG_Timeout_DoWork);
            BG_Timeout.ProgressChanged += new ProgressChangedEventHandler(BG_Timeout_ProgressChanged);
            BG_Timeout.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_Timeout_RunWorkerCompleted);

            // Reference point for both the timeout countdown and the summary's elapsed time.
            program_start = DateTime.Now;

            if (auto_process == "ON")
            {
                // Hiding the form also forces auto_close to "ON", so the end of the run exits the
                // application instead of leaving a hidden window.
                if (show_program == "OFF")
                {
                    auto_close = "ON";
                    this.Hide();
                }
                // Disabled while the chain runs so a second run can't be started; AutoClose
                // enables it again.
                btn_start.Enabled = false;
                if (!BG_FTP_WORK.IsBusy)
                {
                    BG_FTP_WORK.RunWorkerAsync();
                }
            }
            else
            {
                btn_start.Enabled = true;
            }

            if (!BG_Timeout.IsBusy)
            {
                BG_Timeout.RunWorkerAsync();
            }
        }

        #endregion

        #region Background worker

        /// <summary>
        /// Saves each source file to the backup folder, checks its size, removes it from the source
        /// and records its name in list_file_name. An outer loop retries a whole pass after
        /// exceptions, up to connect_ftp_fail times; an inner loop per file repeats until the file
        /// is saved with an accepted size or its download attempts run out.
        /// </summary>
        private void BG_FTP_WORK_DoWork(object sender, DoWorkEventArgs e)
        {
            string error = "";
            // complete has two roles: inside the per-file loop true means try this file again, and
            // at the end of a pass a false value lets the outer loop stop. is_complete is the flag
            // the error-log insert sets when done.
            bool complete = true, is_ftp = data_from.ToLower() == "ftp", is_complete = false;
            list_file_name = new List<FileName>();
            // The setting is parsed outside the try, so a non-numeric value throws straight out of
            // DoWork.
            reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);

            if (is_ftp) BG_FTP_WORK.ReportProgress(0, "Ftp Download Start " + GetDateUS("dd/MM/yyyy hh:mm:ss")); else BG_FTP_WORK.ReportProgress(0, "Directory Download Start " + GetDateUS("dd/MM/yyyy hh:mm:ss"));
            if (is_ftp)
            {
                // Each pass reconnects and lists the server again. With connect_ftp_fail = 3,
                // three passes that each throw take reconnect to 2, 1 and 0; on the third the
                // connection error is recorded and the loop ends. A pass that gets through its
                // files leaves complete false, which also ends the loop.
                do
                {
                    // Cancellation is checked only at the top of each pass, so a CancelAsync from
                    // the timeout does not interrupt a pass that is already listing and
                    // downloading files.
                    if (BG_FTP_WORK.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    try
                    {
                        txt_sys = new TextSystem();
                        // A new connection object is made on every pass from the concatenated
                        // address.
                        ftp = new FtpSystem(ftp_host + ftp_port + ftp_path, ftp_user, ftp_pass);
                        // Every name the server lists is processed; unlike the directory branch,
                        // no STOCKINDATA filter is applied.
                        List<FileName> list = ftp.getFileList();
                        foreach (FileName file in list)
                        {
                            // Reset per file so the retry loop below runs; the previous file's
                            // loop left it false.
                            complete = true;
                            do
                            {
                                long ftp_size = 0, download_size = 0;
                                // With check_size "OFF" the server size is never queried and
                                // ftp_size stays 0, which only shows in the log since no
                                // comparison runs below.
                                if (check_size != "OFF")
                                {
                                    ftp_size = ftp.FtpFileSize(file.fName);
                                    BG_FTP_WORK.ReportProgress(0, "Ftp File name " + file.fName + " size = " + Convert.ToString(ftp_size) + " bytes");
                                }
                                else
                                {
                                    BG_FTP_WORK.ReportProgress(0, "Ftp File name " + file.fName + " size : skip check size");
                                }
                                
                                // Creates the backup folder if needed before each download; the
                                // copy goes to path_backup followed directly by the file name.
                                txt_sys.CreateDirectory(path_backup);
                                BG_FTP_WORK.ReportProgress(0, "Ftp Download and Backup File name " + path_backup + file.fName);
                                // Up to 11 download attempts: each failure raises limited_count
                                // and sleeps wait_error seconds, and the loop goes on while the
                                // count is at most 10. Failures at counts 1 to 10 retry; the 11th
                                // leaves limited_count at 11 and ends the loop with complete still
                                // true. A success sets complete false and clears the counter.
                                while (complete && limited_count <= limited_error)
                                {
                                    complete = !ftp.download(file.fName, path_backup + file.fName, out error);
                                    if (complete)
                                    {
                                        limited_count++;
                                        BG_FTP_WORK.ReportProgress(1, "Error " + Convert.ToString(limited_count) + " Ftp Download File name " + file.fName + " Description : " + error);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    else
                                    {
                                        limited_count = 0;
                                    }
                                }
                                // complete still true here means every attempt failed; the value
                                // is saved before complete is reused for the per-file loop.
                                bool download_fail = complete;
                                limited_count = 0;
                                complete = true;

                                download_size = txt_sys.GetFileSize(path_backup + file.fName);
                                BG_FTP_WORK.ReportProgress(0, "GetFile Size File name " + path_backup + file.fName + Environment.NewLine
                                                            + "-- Ftp size = " + Convert.ToString(ftp_size) + " bytes" + Environment.NewLine
                                                            + "-- Download size = " + Convert.ToString(download_size) + " bytes");

                                // Starts true, so any check_size value other than the three
                                // compared forms, including "OFF", accepts the download. Example:
                                // with "SV>=DL" and a server size of 2048, a saved size of 2000
                                // passes, while 2100 fails and triggers a fresh download.
                                bool check_download_size = true;
                                if (check_size == "SV>=DL")
                                {
                                    check_download_size = ftp_size >= download_size;
                                }
                                else if (check_size == "SV<=DL")
                                {
                                    check_download_size = ftp_size <= download_size;
                                }
                                else if (check_size == "SV=DL")
                                {
                                    check_download_size = ftp_size == download_size;
                                }

                                // A file whose downloads all failed stays on the server, is not
                                // added to list_file_name, and the loop moves on to the next file.
                                if (download_fail)
                                {
                                    complete = false;
                                }
                                else if (check_download_size)
                                {
                                    error = "";
                                    BG_FTP_WORK.ReportProgress(0, "Download " + file.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));

                                    BG_FTP_WORK.ReportProgress(0, "Ftp Delete " + file.fName);
                                    // The delete is tried first and limited_count rises only after
                                    // a failure, so there are at most 11 delete calls and 10
                                    // sleeps; a success on any call ends the loop without touching
                                    // the counter.
                                    while (!ftp.delete(file.fName, out error) && limited_count++ < limited_error)
                                    {
                                        BG_FTP_WORK.ReportProgress(1, "Ftp Delete Fail " + file.fName);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    limited_count = 0;
                                    // The line is marked as an error when the last delete call
                                    // left text in error.
                                    BG_FTP_WORK.ReportProgress(error == "" ? 0 : 1, "Ftp Delete " + file.fName + (error == "" ? " complete....." : " fail.....") + GetDateUS("dd/MM/yyyy hh:mm:ss"));

                                    // The name is queued for import after the delete step whether
                                    // or not the delete succeeded.
                                    list_file_name.Add(new FileName() { fName = file.fName });
                                    complete = false;

                                    // A saved file restores the full reconnect allowance, so the
                                    // limit counts failing passes since the last saved file rather
                                    // than over the whole run.
                                    reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);
                                }
                                else
                                {
                                    // A size mismatch deletes the backup copy and leaves complete
                                    // true, so the per-file loop downloads the same file again
                                    // with a fresh retry count.
                                    BG_FTP_WORK.ReportProgress(1, "Error Download size delete back up and download again");
                                    txt_sys.DeleteFile(path_backup + file.fName);
                                }
                            } while (complete);
                        }

                        // An empty listing ends the outer loop at once by clearing both complete
                        // and reconnect.
                        if (list.Count == 0)
                        {
                            complete = false;
                            reconnect = 0;
                        }

                    }
                    catch (Exception ex)
                    {
                        // reconnect is decremented before the test, so the error row and the
                        // connection error file are written only on the pass that brings it to
                        // exactly 0. With a setting of 0 or less the first failure takes it below
                        // 0, nothing is recorded, and the loop ends because reconnect is no longer
                        // positive.
                        if (--reconnect == 0)
                        {
                            // Type "C" is used for these pass-level failures, with no VIN, dealer
                            // or file name; the stock worker uses "S" for row errors.
                            IF_SIE_ERROR_LOG dataError = new IF_SIE_ERROR_LOG();
                            dataError.VIN = "";
                            dataError.DEALER_ID = "";
                            dataError.ERROR_TYPE = "C";
                            dataError.FILENAME = "";
                            dataError.ERROR_DESCRIPTION = ex.Message;

                            data_sys = new DataSystem();
                            data_sys.Insert_IF_SIE_ERROR_LOG(dataError, out error, ref is_complete);
                            // Polls every 2 seconds until the insert sets is_complete, then writes
                            // the connection error text to the error file.
                            while (!is_complete)
                            {
                                System.Threading.Thread.Sleep(2 * 1000);
                            }
                            SendErrorConnectFtpMail();
                        }

                        // Reported whether or not the limit was reached; the thread then sleeps
                        // wait_error seconds before the loop condition is checked.
                        BG_FTP_WORK.ReportProgress(1, "Error : " + ex.Message);
                        System.Threading.Thread.Sleep(wait_error * 1000);
                        BG_FTP_WORK.ReportProgress(0, "Reconnect " + Convert.ToString(reconnect));
                    }
                } while (complete && reconnect > 0);
            }
            else
            {
                // Same retry structure as the FTP branch, but files are copied from the data_from
                // folder and deleted from it once the copy's size equals the original's exactly.
                do
                {
                    // Nothing follows this loop in the method, so leaving it has the same effect
                    // as returning.
                    if (BG_FTP_WORK.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    try
                    {
                        List<FileName> list_directory_file = new List<FileName>();
                        txt_sys = new TextSystem();
                        // Only names containing "STOCKINDATA", matched case-sensitively, are kept;
                        // other files in the folder are left alone.
                        System.IO.FileInfo[] files = txt_sys.GetTextFileName(data_from);
                        foreach (System.IO.FileInfo file in files)
                        {
                            FileName data = new FileName() { fName = file.Name };
                            if (file.Name.IndexOf("STOCKINDATA") > -1)
                            {
                                list_directory_file.Add(data);
                            }
                        }

                        foreach (FileName file in list_directory_file)
                        {
                            do
                            {
                                // The source size is taken before copying and compared exactly
                                // with the copy's size below.
                                long directory_size = txt_sys.GetFileSize(data_from + file.fName), download_size = 0;
                                BG_FTP_WORK.ReportProgress(0, "Directory File name " + file.fName + " size = " + Convert.ToString(directory_size) + " bytes");

                                txt_sys.CreateDirectory(path_backup);
                                BG_FTP_WORK.ReportProgress(0, "Directory Download File name " + file.fName);
                                // Same cap as the FTP download: up to 11 copy attempts with a
                                // wait_error-second sleep after each failure.
                                while (complete && limited_count <= limited_error)
                                {
                                    complete = !txt_sys.FileCopy(data_from + file.fName, path_backup + file.fName, out error);
                                    if (complete)
                                    {
                                        limited_count++;
                                        BG_FTP_WORK.ReportProgress(1, "Error " + Convert.ToString(limited_count) + " Directory Download File name " + file.fName + " Description : " + error);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    else
                                    {
                                        limited_count = 0;
                                    }
                                }
                                bool download_fail = complete;
                                limited_count = 0;
                                complete = true;

                                download_size = txt_sys.GetFileSize(path_backup + "\\" + file.fName);
                                BG_FTP_WORK.ReportProgress(0, "File name " + file.fName + Environment.NewLine
                                                            + "-- Directory size = " + Convert.ToString(directory_size) + " bytes" + Environment.NewLine
                                                            + "-- Download size = " + Convert.ToString(download_size) + " bytes");
                                // A failed copy leaves the source file in place and moves to the
                                // next file; a matching size deletes the source and queues the
                                // name, and a mismatch deletes the copy and copies again.
                                if (download_fail)
                                {
                                    complete = false;
                                }
                                else if (directory_size == download_size)
                                {
                                    error = "";
                                    BG_FTP_WORK.ReportProgress(0, "Download " + file.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));

                                    BG_FTP_WORK.ReportProgress(0, "Directory Delete " + file.fName);
                                    // Unlike the FTP delete, this is a single call with no retry
                                    // loop.
                                    txt_sys.DeleteFile(data_from + file.fName);
                                    BG_FTP_WORK.ReportProgress(0, "Directory Delete " + file.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));

                                    list_file_name.Add(new FileName() { fName = file.fName });
                                    complete = false;

                                    reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);
                                }
                                else
                                {
                                    BG_FTP_WORK.ReportProgress(1, "Error Download size delete back up and download again");
                                    txt_sys.DeleteFile(path_backup + "\\" + file.fName);
                                }
                            } while (complete);
                        }

                        // No matching files ends the loop at once, as in the FTP branch.
                        if (list_directory_file.Count == 0)
                        {
                            complete = false;
                            reconnect = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in the FTP branch, only the pass that brings reconnect to exactly 0
                        // records a type "C" error and writes the connection error file.
                        if (--reconnect == 0)
                        {
                            IF_SIE_ERROR_LOG dataError = new IF_SIE_ERROR_LOG();
                            dataError.VIN = "";
                            dataError.DEALER_ID = "";
                            dataError.ERROR_TYPE = "C";
                            dataError.FILENAME = "";
                            dataError.ERROR_DESCRIPTION = ex.Message;

                            data_sys = new DataSystem();
                            data_sys.Insert_IF_SIE_ERROR_LOG(dataError, out error, ref is_complete);
                            while (!is_complete)
                            {
                                System.Threading.Thread.Sleep(2 * 1000);
                            }
                            SendErrorConnectFtpMail();
                        }

                        BG_FTP_WORK.ReportProgress(1, "Error : " + ex.Message);
                        System.Threading.Thread.Sleep(wait_error * 1000);
                        BG_FTP_WORK.ReportProgress(0, "Reconnect " + Convert.ToString(reconnect));
                    }
                } while (complete && reconnect > 0);
            }
        }

        /// <summary>
        /// Percentage 1 marks an error; the colour applies to the whole text box, so it reflects
        /// only the most recent message. Each message is also appended to the monthly log.
        /// </summary>
        private void BG_FTP_WORK_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            this.txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;

            LogFile(Convert.ToString(e.UserState) + Environment.NewLine);

            SetLastPositionDisplay();
        }

        /// <summary>
        /// Starts the import whenever at least one file name was recorded, including after a
        /// cancelled download; with none, the run ends here through AutoClose.
        /// </summary>
        private void BG_FTP_WORK_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!BG_IMPORTDATA_WORK.IsBusy && list_file_name.Count > 0)
            {
                BG_IMPORTDATA_WORK.RunWorkerAsync();
            }
            else
            {
                txt_Display.Text += "Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
                LogFile("Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
                LogFile("//-------------------------------------------------------------//" + Environment.NewLine);
                AutoClose();
            }
            SetLastPositionDisplay();
        }

        /// <summary>
        /// Parses each saved file with the format file, writes one header row and then one detail
        /// row per data row into the temporary tables. Each insert is followed by a wait on the
        /// complete flag it updates.
        /// </summary>
        private void BG_IMPORTDATA_WORK_DoWork(object sender, DoWorkEventArgs e)
        {
            string error = "";
            // Passed by ref to every insert and polled every 2 seconds until true.
            bool complete = false;
            foreach (FileName file in list_file_name)
            {
                if (BG_IMPORTDATA_WORK.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                BG_IMPORTDATA_WORK.ReportProgress(0, "Insert Data to table ");

                // Reads the saved copy from the backup folder through the shared txt_sys.
                DataTable dt = txt_sys.GetTextData(path_fileCsvFormat, path_backup + "\\" + file.fName, out error);
                // A parse error is reported and followed by a wait_error pause, but the file still
                // reaches the row check, which skips it when no rows came back.
                if (error != "")
                {
                    BG_IMPORTDATA_WORK.ReportProgress(1, error);
                    System.Threading.Thread.Sleep(wait_error * 1000);
                }


                // A null or empty table means nothing is written for this file, not even a header.
                if (dt != null && dt.Rows.Count > 0)
                {
                    IF_SIE_TEMP_HD dataHD = new IF_SIE_TEMP_HD();
                    dataHD.FILENAME = file.fName;
                    // IFDATE comes from the upper-cased name: "STOCKINDATA_ABCDEFGHIJ.txt" is
                    // stripped to "ABCDEFGHIJ", the last two characters are dropped to give
                    // "ABCDEFGH", and dashes at 4 and 7 give "ABCD-EF-GH". The stripped text needs
                    // at least 8 characters, or Remove or Insert throws and the worker ends with
                    // an error.
                    dataHD.IFDATE = file.fName.ToUpper().Replace("STOCKINDATA_", "").Replace(".TXT", "");
                    dataHD.IFDATE = dataHD.IFDATE.Remove(dataHD.IFDATE.Length - 2);
                    dataHD.IFDATE = dataHD.IFDATE.Insert(4, "-");
                    dataHD.IFDATE = dataHD.IFDATE.Insert(7, "-");
                    dataHD.TOTAL_VIN = 0;
                    dataHD.STOCKIN_COMPLETE = 0;

                    data_sys = new DataSystem();
                    // A failed header insert skips the whole file, so none of its rows are
                    // written.
                    if (!data_sys.Insert_IF_SIE_TEMP_HD(dataHD, out error, ref complete))
                    {
                        BG_IMPORTDATA_WORK.ReportProgress(1, "Error Insert IF_SIE_TEMP_HD : " + error);
                        continue;
                    }
                    while (!complete)
                    {
                        System.Threading.Thread.Sleep(2 * 1000);
                    }

                    // Numbering continues after the highest item number already stored for this
                    // file name: if that is 5, the first row becomes 6, so loading the same file
                    // name again adds rows instead of reusing numbers.
                    int item_no = data_sys.GetMaxItemNoSie_TR(file.fName);
                    foreach (DataRow r in dt.Rows)
                    {
                        IF_SIE_TEMP_TR dataTR = new IF_SIE_TEMP_TR();
                        dataTR.FILENAME = file.fName;
                        dataTR.ITEM_NO = ++item_no;
                        // A column missing from the table makes the indexer throw and ends the
                        // worker with an error. Source columns are renamed on the way in, for
                        // example INVOICE_NO to DELIVERY_NO, TOT_PRICE to PRICELIST and TOT_COST
                        // to TOTPRICE.
                        dataTR.DEALER_ID = Convert.ToString(r["DEALER_ID"]);
                        dataTR.DELIVERY_NO = Convert.ToString(r["INVOICE_NO"]);
                        dataTR.DELIVERY_DATE = Convert.ToString(r["INVOICE_DATE"]);
                        dataTR.VIN = Convert.ToString(r["VIN"]);
                        dataTR.MODEL_CODE = Convert.ToString(r["MODEL_CODE"]);
                        dataTR.COLOR_CODE = Convert.ToString(r["EXTERNAL_COLOR_CODE"]);
                        dataTR.ENGINE_NO = Convert.ToString(r["ENGINE_NO"]);
                        dataTR.KEY_NO = Convert.ToString(r["KEY_NO"]);
                        dataTR.DUEDATE = Convert.ToString(r["DUE_DATE"]);
                        // Prices are stored as the raw text from the file; the stock worker later
                        // turns them into decimals with two implied places.
                        dataTR.PRICELIST = Convert.ToString(r["TOT_PRICE"]);
                        dataTR.NETPRICE = Convert.ToString(r["NET_COST"]);
                        dataTR.VATPRICE = Convert.ToString(r["VAT_COST"]);
                        dataTR.TOTPRICE = Convert.ToString(r["TOT_COST"]);
                        dataTR.TAX_NO = Convert.ToString(r["TAX_NO"]);
                        dataTR.TAX_DATE = Convert.ToString(r["TAX_DATE"]);
                        dataTR.TAX_RECV_DATE = Convert.ToString(r["RECEIVE_TAX_DATE"]);
                        dataTR.STOCKIN_COMPLETE = "N";

                        data_sys = new DataSystem();
                        // A failed row insert is reported and followed by a pause, then the loop
                        // waits on complete and goes on with the next row.
                        if (!data_sys.Insert_IF_SIE_TEMP_TR(dataTR, out error, ref complete))
                        {
                            BG_IMPORTDATA_WORK.ReportProgress(1, "Error Insert IF_SIE_TEMP_TR : " + error);
                            System.Threading.Thread.Sleep(wait_error * 1000);
                        }
                        while (!complete)
                        {
                            System.Threading.Thread.Sleep(2 * 1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same display and logging as the download progress handler.
        /// </summary>
        private void BG_IMPORTDATA_WORK_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            this.txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;

            LogFile(Convert.ToString(e.UserState) + Environment.NewLine);

            SetLastPositionDisplay();
        }

        /// <summary>
        /// A cancelled or failed import logs the reason and ends the run through AutoClose;
        /// otherwise the stock worker is started.
        /// </summary>
        private void BG_IMPORTDATA_WORK_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                string message = "Insert Data to table " + (e.Cancelled ? "cancelled" : "error : " + e.Error.Message) + " .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
                txt_Display.Text += message;
                LogFile(message);
                LogFile("//-------------------------------------------------------------//" + Environment.NewLine);
                SetLastPositionDisplay();
                AutoClose();
                return;
            }
            txt_Display.Text += "Insert Data to table complete.....";
            LogFile("Insert Data to table complete.....");

            if (!BG_STOCK_WORK.IsBusy && list_file_name.Count > 0)
            {
                BG_STOCK_WORK.RunWorkerAsync();
            }
            else
            {
                txt_Display.Text += "Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
                LogFile("Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
            }
            SetLastPositionDisplay();
        }

        /// <summary>
        /// Reads back the detail rows of each imported file, converts their price text to decimals,
        /// skips rows that fail conversion or repeat an existing VIN, delivery number or tax
        /// number, and posts the rest through ProcessStockIn. Each rejected row gets an error-log
        /// entry of type "S", and at the end the gathered errors are written to the error file.
        /// </summary>
        private void BG_STOCK_WORK_DoWork(object sender, DoWorkEventArgs e)
        {
            BG_STOCK_WORK.ReportProgress(0, "Insert Data to Stock.......... " + GetDateUS("dd/MM/yyyy hh:mm:ss"));

            string error = "";
            bool complete = false;

            foreach (FileName file in list_file_name)
            {
                // Cancellation is checked once per file, so after a timeout the current file's
                // rows still finish.
                if (BG_STOCK_WORK.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // The same vendor code feeds the delivery and tax duplicate checks and
                // ProcessStockIn.
                string Vendor_Code = ConfigurationManager.AppSettings["vendor_code"];

                data_sys = new DataSystem();
                // The rows come back with DEALER_CODE and BRANCH_CODE columns besides the stored
                // detail fields; both are used below.
                DataTable dt = data_sys.GetSie_TR(file.fName);

                if (!data_sys.IsEmptyDataTable(dt))
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        IF_SIE_ERROR_LOG data_error = new IF_SIE_ERROR_LOG();
                        data_error.VIN = Convert.ToString(r["VIN"]);
                        data_error.DEALER_ID = Convert.ToString(r["DEALER_ID"]);
                        data_error.ERROR_TYPE = "S";
                        data_error.FILENAME = file.fName;

                        // The four prices are converted in turn and written back into the row as
                        // text, and each runs only if the previous one left error empty, so the
                        // first bad value stops the rest. Example: NETPRICE "250000" becomes
                        // 2500.00, written back as its decimal text.
                        r["NETPRICE"] = ConvertDecimalFormat(Convert.ToString(r["NETPRICE"]), out error).ToString();
                        if (error == "") r["VATPRICE"] = ConvertDecimalFormat(Convert.ToString(r["VATPRICE"]), out error).ToString();
                        if(error == "") r["TOTPRICE"] = ConvertDecimalFormat(Convert.ToString(r["TOTPRICE"]), out error).ToString();
                        if(error == "") r["PRICELIST"] = ConvertDecimalFormat(Convert.ToString(r["PRICELIST"]), out error).ToString();
                        
                        // A conversion failure records the error, waits for the insert, pauses
                        // wait_error seconds and skips the row without posting it.
                        if (error != "")
                        {
                            data_error.ERROR_DESCRIPTION = error;
                            data_sys = new DataSystem();

                            BG_STOCK_WORK.ReportProgress(1, "Insert Stock Data VIN " + data_error.VIN + "Convert Error : " + error);
                            data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                            while (!complete)
                            {
                                System.Threading.Thread.Sleep(2 * 1000);
                            }

                            System.Threading.Thread.Sleep(wait_error * 1000);
                            continue;
                        }

                        data_sys = new DataSystem();
                        // Duplicate checks run in the order VIN, delivery number, tax number, and
                        // the first that returns true rejects the row. In each, an empty error
                        // means a real duplicate and a non-empty one is logged as the lookup error
                        // instead; either way the row is logged, followed by a 2-second pause, and
                        // not posted.
                        if (data_sys.IsDuplicateVIN(Convert.ToString(r["DEALER_CODE"]), data_error.VIN, out error))
                        {
                            if (error == "")
                            {
                                BG_STOCK_WORK.ReportProgress(1, "Duplicate In Stock VIN : " + data_error.VIN);
                                data_error.ERROR_DESCRIPTION = "Duplicate In Stock VIN : " + data_error.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK.ReportProgress(1, error + " : " + data_error.VIN);
                                data_error.ERROR_DESCRIPTION = error + " : " + data_error.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            System.Threading.Thread.Sleep(2 * 1000);
                        }
                        else if (data_sys.IsDuplicateInvoice(Convert.ToString(r["DEALER_CODE"]), Convert.ToString(r["DELIVERY_NO"]), Vendor_Code, out error))
                        {

                            if (error == "")
                            {
                                BG_STOCK_WORK.ReportProgress(1, "Duplicate In Stock DELIVERY NO : " + Convert.ToString(r["DELIVERY_NO"]));
                                data_error.ERROR_DESCRIPTION = "Duplicate In Stock DELIVERY NO : " + Convert.ToString(r["DELIVERY_NO"]);
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK.ReportProgress(1, error + " : " + data_error.VIN);
                                data_error.ERROR_DESCRIPTION = error + " : " + data_error.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            System.Threading.Thread.Sleep(2 * 1000);
                        }
                        else if (data_sys.IsDuplicateTax(Convert.ToString(r["DEALER_CODE"]), Convert.ToString(r["TAX_NO"]), Vendor_Code, out error))
                        {
                            if (error == "")
                            {
                                BG_STOCK_WORK.ReportProgress(1, "Duplicate In Stock TAX NO : " + Convert.ToString(r["TAX_NO"]));
                                data_error.ERROR_DESCRIPTION = "Duplicate In Stock TAX NO : " + Convert.ToString(r["TAX_NO"]);
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK.ReportProgress(1, error + " : " + data_error.VIN);
                                data_error.ERROR_DESCRIPTION = error + " : " + data_error.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }
                            }
                            System.Threading.Thread.Sleep(2 * 1000);
                        }
                        else
                        {
                            // Set Data
                            string Insert_Id = ConfigurationManager.AppSettings["insert_id"];
                            // The insert id and VAT rate are read for every posted row; a missing
                            // vat_rate converts to 0 and a non-numeric one throws out of the
                            // worker.
                            decimal vat_rate = Convert.ToDecimal(ConfigurationManager.AppSettings["vat_rate"]);

                            IF_SIE_TEMP_TR data_TR = new IF_SIE_TEMP_TR();
                            // Built from the read-back row, so the prices are the converted
                            // decimal text rather than the raw file text.
                            data_TR.FILENAME = Convert.ToString(r["FILENAME"]);
                            data_TR.ITEM_NO = Convert.ToInt32(r["ITEM_NO"]);
                            data_TR.DEALER_ID = Convert.ToString(r["DEALER_ID"]);
                            data_TR.DELIVERY_NO = Convert.ToString(r["DELIVERY_NO"]);
                            data_TR.DELIVERY_DATE = Convert.ToString(r["DELIVERY_DATE"]);
                            data_TR.VIN = Convert.ToString(r["VIN"]);
                            data_TR.MODEL_CODE = Convert.ToString(r["MODEL_CODE"]);
                            data_TR.COLOR_CODE = Convert.ToString(r["COLOR_CODE"]);
                            data_TR.ENGINE_NO = Convert.ToString(r["ENGINE_NO"]);
                            data_TR.KEY_NO = Convert.ToString(r["KEY_NO"]);
                            data_TR.DUEDATE = Convert.ToString(r["DUEDATE"]);
                            data_TR.PRICELIST = Convert.ToString(r["PRICELIST"]);
                            data_TR.NETPRICE = Convert.ToString(r["NETPRICE"]);
                            data_TR.VATPRICE = Convert.ToString(r["VATPRICE"]);
                            data_TR.TOTPRICE = Convert.ToString(r["TOTPRICE"]);
                            data_TR.TAX_NO = Convert.ToString(r["TAX_NO"]);
                            data_TR.TAX_DATE = Convert.ToString(r["TAX_DATE"]);
                            data_TR.TAX_RECV_DATE = Convert.ToString(r["TAX_RECV_DATE"]);

                            data_sys = new DataSystem();

                            // Cleared before the call so the wait below holds until ProcessStockIn
                            // reports completion.
                            complete = false;
                            // A true result is followed by a wait on complete and a 1-second
                            // pause; a false one logs the error with type "S" and pauses
                            // wait_error seconds.
                            if (data_sys.ProcessStockIn(data_TR, Convert.ToString(r["DEALER_CODE"]), Convert.ToString(r["BRANCH_CODE"]), Vendor_Code, Insert_Id, vat_rate, out error, ref complete))
                            {
                                BG_STOCK_WORK.ReportProgress(0, "In Stock DEALER_ID : " + data_TR.DEALER_ID +
                                                                " DEALER_CODE : " + Convert.ToString(r["DEALER_CODE"]) +
                                                                " BRANCH_CODE : " + Convert.ToString(r["BRANCH_CODE"]) +
                                                                " VIN : " + data_error.VIN + " Success......");

                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }

                                System.Threading.Thread.Sleep(1 * 1000);
                            }
                            else
                            {
                                BG_STOCK_WORK.ReportProgress(1, "Error In Stock VIN : " + data_error.VIN + " : " + error);
                                data_error.ERROR_DESCRIPTION = error;
                                data_sys.Insert_IF_SIE_ERROR_LOG(data_error, out error, ref complete);
                                while (!complete)
                                {
                                    System.Threading.Thread.Sleep(2 * 1000);
                                }

                                System.Threading.Thread.Sleep(wait_error * 1000);
                            }
                        }
                    }
                }
            }

            // Called once after all files are processed; it writes the error text gathered for
            // each name in list_file_name.
            string ret = SendErrorMail();
            if (ret != "")
            {
                BG_STOCK_WORK.ReportProgress(1, "Send email error: " + ret);
            }
        }

        /// <summary>
        /// Same display and logging as the other progress handlers.
        /// </summary>
        private void BG_STOCK_WORK_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            this.txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;

            LogFile(Convert.ToString(e.UserState) + Environment.NewLine);

            SetLastPositionDisplay();
        }

        /// <summary>
        /// Runs when the stock step ends, prints the start, end and elapsed time, and then calls
        /// AutoClose.
        /// </summary>
        private void BG_STOCK_WORK_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            program_end = DateTime.Now;
            TimeSpan time_end = (program_end - program_start);
            // minutes is the whole number of elapsed minutes; seconds is only the seconds part of
            // the span.
            int minutes = (int)time_end.TotalMinutes, seconds = time_end.Seconds;
            // Example: 2 minutes 45 seconds shows "2 Minutes" and 45 seconds shows "45 Seconds";
            // from one minute up the seconds are dropped.
            string time_diff = minutes > 0 ? minutes.ToString() + " Minutes" : seconds.ToString() + " Seconds";

            // These times are formatted with the current culture, whose date and time separators
            // replace "/" and ":", so they can differ from the en-US ones in GetDateUS lines.
            this.txt_Display.Text += "Program Program SIE Interfac start : " + program_start.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
            LogFile("Program Program SIE Interfac start : " + program_start.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);

            this.txt_Display.Text += "Program Program SIE Interfac end : " + program_end.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
            LogFile("Program Program SIE Interfac end : " + program_end.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);

            this.txt_Display.Text += "Program Program SIE Interfac proess : " + time_diff + Environment.NewLine;
            LogFile("Program Program SIE Interfac proess : " + time_diff + Environment.NewLine);

            LogFile("//-------------------------------------------------------------//" + Environment.NewLine);

            SetLastPositionDisplay();
            AutoClose();
        }

        /// <summary>
        /// Returns once the whole minutes elapsed since program_start reach time_out, which
        /// triggers the completion handler that shuts the run down. time_out is read once; a
        /// missing setting converts to 0 and ends the wait at the first check, and a non-numeric
        /// one throws, is reported, and still lets the worker complete.
        /// </summary>
        private void BG_Timeout_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                int time_out = Convert.ToInt32(ConfigurationManager.AppSettings["time_out"]);

                while (true)
                {
                    // program_start is read on every pass, so a Start click that resets it also
                    // restarts this countdown.
                    TimeSpan time_end = (DateTime.Now - program_start);
                    // Truncated to whole minutes: with time_out = 30, 29.9 elapsed minutes give 29
                    // and the loop keeps waiting.
                    int minutes = (int)time_end.TotalMinutes;

                    if (minutes >= time_out)
                    {
                        return;
                    }

                    // Polls every wait_error seconds, so the shutdown can come up to that long
                    // after the limit.
                    System.Threading.Thread.Sleep(wait_error * 1000);
                }
            }
            catch (Exception ex)
            {
                BG_Timeout.ReportProgress(1, ex.Message + " Timeout");
            }
        }

        /// <summary>
        /// Unlike the other progress handlers, this one neither resets the colour to green nor
        /// writes to the log file.
        /// </summary>
        private void BG_Timeout_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            this.txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;

            SetLastPositionDisplay();
        }

        /// <summary>
        /// Fires when the timeout worker ends for any reason: logs the expiry, asks each busy
        /// worker to cancel and closes the form. CancelAsync only sets CancellationPending, so the
        /// workers stop at their next check, not at once.
        /// </summary>
        private void BG_Timeout_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            txt_Display.Text += "Timeout Expired " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
            LogFile("Timeout Expired " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);

            SetLastPositionDisplay();

            if (BG_FTP_WORK.IsBusy && BG_FTP_WORK.WorkerSupportsCancellation)
            {
                BG_FTP_WORK.CancelAsync();
            }
            if (BG_IMPORTDATA_WORK.IsBusy && BG_IMPORTDATA_WORK.WorkerSupportsCancellation)
            {
                BG_IMPORTDATA_WORK.CancelAsync();
            }
            if (BG_STOCK_WORK.IsBusy && BG_STOCK_WORK.WorkerSupportsCancellation)
            {
                BG_STOCK_WORK.CancelAsync();
            }
            // Closes the form right after requesting cancellation, without waiting for the workers
            // to stop.
            this.Close();
        }

        #endregion

        #region WinForm Event

        /// <summary>
        /// Starts a manual run: reads the settings again, builds fresh workers and begins the
        /// download; unlike Load it does not look at auto_process. Because new worker objects are
        /// built, each gets its handlers once; attaching them again to the load-time workers would
        /// make every event run twice.
        /// </summary>
        private void btn_start_Click(object sender, EventArgs e)
        {
            path_log = ConfigurationManager.AppSettings["path_Logfile"];
            path_backup = ConfigurationManager.AppSettings["path_backup"];

            ftp_host = ConfigurationManager.AppSettings["ftp_host"];
            ftp_user = ConfigurationManager.AppSettings["ftp_user"];
            ftp_pass = ConfigurationManager.AppSettings["ftp_pass"];
            ftp_port = ConfigurationManager.AppSettings["ftp_port"];
            ftp_path = ConfigurationManager.AppSettings["ftp_path"];
            auto_close = ConfigurationManager.AppSettings["auto_close_program"];
            auto_process = ConfigurationManager.AppSettings["auto_process"];
            show_program = ConfigurationManager.AppSettings["show_program"];
            data_from = ConfigurationManager.AppSettings["data_from"];
            anonymous = ConfigurationManager.AppSettings["anonymous"];
            check_size = ConfigurationManager.AppSettings["check_size"];
            path_fileCsvFormat = System.IO.Path.GetDirectoryName(Application.ExecutablePath) + ConfigurationManager.AppSettings["fileCsvFormat"];

            BG_FTP_WORK = new BackgroundWorker();
            BG_FTP_WORK.WorkerReportsProgress = true;
            BG_FTP_WORK.WorkerSupportsCancellation = true;
            BG_FTP_WORK.DoWork += new DoWorkEventHandler(BG_FTP_WORK_DoWork);
            BG_FTP_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_FTP_WORK_ProgressChanged);
            BG_FTP_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_FTP_WORK_RunWorkerCompleted);

            BG_IMPORTDATA_WORK = new BackgroundWorker();
            BG_IMPORTDATA_WORK.WorkerReportsProgress = true;
            BG_IMPORTDATA_WORK.WorkerSupportsCancellation = true;
            BG_IMPORTDATA_WORK.DoWork += new DoWorkEventHandler(BG_IMPORTDATA_WORK_DoWork);
            BG_IMPORTDATA_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_IMPORTDATA_WORK_ProgressChanged);
            BG_IMPORTDATA_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_IMPORTDATA_WORK_RunWorkerCompleted);

            BG_STOCK_WORK = new BackgroundWorker();
            BG_STOCK_WORK.WorkerReportsProgress = true;
            BG_STOCK_WORK.WorkerSupportsCancellation = true;
            BG_STOCK_WORK.DoWork += new DoWorkEventHandler(BG_STOCK_WORK_DoWork);
            BG_STOCK_WORK.ProgressChanged += new ProgressChangedEventHandler(BG_STOCK_WORK_ProgressChanged);
            BG_STOCK_WORK.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_STOCK_WORK_RunWorkerCompleted);

            BG_Timeout = new BackgroundWorker();
            BG_Timeout.WorkerReportsProgress = true;
            BG_Timeout.WorkerSupportsCancellation = true;
            BG_Timeout.DoWork += new DoWorkEventHandler(BG_Timeout_DoWork);
            BG_Timeout.ProgressChanged += new ProgressChangedEventHandler(BG_Timeout_ProgressChanged);
            BG_Timeout.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_Timeout_RunWorkerCompleted);

            // Resets the start time used by the summary and by the timeout worker started at load.
            program_start = DateTime.Now;

            // Same hide-and-auto-close rule as at load.
            if (show_program == "OFF")
            {
                auto_close = "ON";
                this.Hide();
            }
            // Disabled for the length of the run; AutoClose turns it back on.
            btn_start.Enabled = false;
            if (!BG_FTP_WORK.IsBusy)
            {
                BG_FTP_WORK.RunWorkerAsync();
            }
        }
        #endregion
    }
}
