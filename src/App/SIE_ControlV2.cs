/*
 * Runs one import pass in three stages. A background worker either lists an FTP server or scans
 * the data_from folder for names containing STOCKINDATA. It copies each file into path_backup,
 * checks its size, deletes the source and collects the good names in list_file_name. Its
 * completion handler starts a plain thread that parses each backup into temp header and detail
 * rows, then checks each row and posts it with ProcessStockIn, logging every reject. A second
 * worker closes the form once time_out minutes have passed since program_start. Progress lines go
 * to the text box and a monthly log, with code 1 shown in red.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBTETIX.CoreSIE;
using System.IO;
using System.Configuration;
using System.Globalization;
using System.Threading;

namespace OBTETIX
{
    public partial class SIE_ControlV2 : Form
    {
        /// <summary>
        /// Shared helper for file work. LogFile and each download pass replace it with a new
        /// instance, and the import thread later reads it for parsing.
        /// </summary>
        private TextSystem txt_sys = new TextSystem();
        /// <summary>
        /// Built anew on each pass of the FTP reconnect loop from host, port and path joined as
        /// plain text with nothing between them, so those settings must already carry whatever
        /// separators the address needs.
        /// </summary>
        private FtpSystem ftp;
        /// <summary>
        /// Replaced with a fresh instance before most database calls rather than reused.
        /// </summary>
        private DataSystem data_sys;
        /// <summary>
        /// Raw appSettings strings, read at load and again on Start. Most switches are compared
        /// against exact values such as ON, OFF or SV=DL, so case and spelling matter. path_log and
        /// path_backup are joined directly to file names and so are expected to end with a
        /// separator.
        /// </summary>
        private string path_log, path_backup, ftp_host, ftp_user, ftp_pass, ftp_port, ftp_path, auto_close, path_fileCsvFormat, data_from, anonymous, check_size;
        /// <summary>
        /// limited_count is one retry counter shared by the download and delete loops and is reset
        /// to 0 after each of them. reconnect counts down failed connection passes and is refilled
        /// from connect_ftp_fail at the start and after every good file.
        /// </summary>
        private int limited_count = 0, reconnect;
        /// <summary>
        /// Seconds to pause after an error. It is multiplied by 1000 for Thread.Sleep, so each
        /// retry waits 10 s.
        /// </summary>
        private const int wait_error = 10;
        /// <summary>
        /// Retry cap. The download loop tests limited_count &lt;= 10, allowing up to 11 attempts;
        /// the delete loop allows one call plus up to 10 retries.
        /// </summary>
        private const int limited_error = 10; 
        /// <summary>
        /// Files fully fetched and size-checked in the current run. Cleared at the start of each
        /// download pass, it is the list the import, stock and error-file steps walk.
        /// </summary>
        private List<FileName> list_file_name = new List<FileName>();
        /// <summary>
        /// program_start is set when a run begins and is read both by the timeout loop and for the
        /// final duration line.
        /// </summary>
        private DateTime program_start, program_end;
        private string auto_process, show_program;
        /// <summary>
        /// Runs the download or copy pass. It is started from the UI thread, so its progress and
        /// completion events arrive there and their handlers may touch controls directly.
        /// </summary>
        private System.ComponentModel.BackgroundWorker BG_FTP_WORK;
        /// <summary>
        /// Watches elapsed time and closes the form once time_out minutes have passed.
        /// </summary>
        private System.ComponentModel.BackgroundWorker BG_Timeout;
        public SIE_ControlV2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the settings, wires both workers and starts the pass when auto_process is ON. The
        /// timeout worker is started in every case, so even an idle window closes after time_out
        /// minutes.
        /// </summary>
        private void SIE_ControlV2_Load(object sender, EventArgs e)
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
            // The CSV layout file is looked up next to the executable. The setting is appended as
            // is, so it must begin with a separator.
            path_fileCsvFormat = Path.GetDirectoryName(Application.ExecutablePath) + ConfigurationManager.AppSettings["fileCsvFormat"];
            // The workers are created in code rather than in the designer, so their handlers are
            // attached here by hand.
            BG_FTP_WORK = new System.ComponentModel.BackgroundWorker();
            BG_FTP_WORK.WorkerReportsProgress = true;
            BG_FTP_WORK.WorkerSupportsCancellation = true;
            BG_FTP_WORK.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BG_FTP_WORK_DoWork);
            BG_FTP_WORK.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BG_FTP_WORK_ProgressChanged);
            BG_FTP_WORK.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BG_FTP_WORK_RunWorkerCompleted);

            BG_Timeout = new System.ComponentModel.BackgroundWorker();
            BG_Timeout.WorkerReportsProgress = true;
            BG_Timeout.WorkerSupportsCancellation = true;
            BG_Timeout.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BG_Timeout_DoWork);
            BG_Timeout.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BG_Timeout_ProgressChanged);
            BG_Timeout.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BG_Timeout_RunWorkerCompleted);

            // Stamped before either worker starts, since BG_Timeout measures its deadline from
            // this value.
            program_start = DateTime.Now;
            if (auto_process== "ON")
            {
                // A hidden window offers no way to close it, so auto_close is forced ON to make
                // AutoClose exit when the pass finishes.
                if (show_program== "OFF")
                {
                    auto_close = "ON";
                    this.Hide();
                }
                // Start stays disabled while the automatic pass runs; AutoClose re-enables it at
                // the end.
                btn_start.Enabled = false;
                // The IsBusy guard avoids a second RunWorkerAsync, which BackgroundWorker rejects
                // while it is running.
                if (!BG_FTP_WORK.IsBusy)
                {
                    BG_FTP_WORK.RunWorkerAsync();
                }
            }
            else {
                btn_start.Enabled = true;
            }
          
            if (!BG_Timeout.IsBusy)
            {
                BG_Timeout.RunWorkerAsync();
            }
        }

        //function BG_FTP_WORK  for FTP Download  ---------------------------------------------
        private void BG_FTP_WORK_DoWork(object sender, DoWorkEventArgs e)
        {
            string result = "";
            // TryLoop drives both loops. Inside a file it means try this file again, and at the
            // end of a pass it decides whether the outer connection loop goes round again.
            bool TryLoop = true;
            //DATA_FROM FTP OR DIR
            bool isFileFromFtp = (data_from.ToLower() == "ftp");
            // Completion flag handed by ref to the error-log insert. The wait loops below poll it
            // every 2 s until it reads true.
            bool isComplete = false;
            // Each pass starts with an empty list, so names from an earlier Start are not imported
            // a second time.
            list_file_name = new List<FileName>();
            // Convert.ToInt16 of a missing setting yields 0. Without connect_ftp_fail, one failed
            // pass drops reconnect to -1, no error is logged, and the loop ends.
            reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);
            // Any data_from other than ftp, in any letter case, is treated as a folder path and is
            // later joined directly to file names.
            if (isFileFromFtp)
                BG_FTP_WORK.ReportProgress(0, "Ftp Download Start " + GetDateUS("dd/MM/yyyy hh:mm:ss"));
            else
                BG_FTP_WORK.ReportProgress(0, "Directory Download Start " + GetDateUS("dd/MM/yyyy hh:mm:ss"));
            // START  FTP DOWNLOAD ------------------------------------------------------------
            if (isFileFromFtp)
            {
                // Outer loop: one pass lists the server and works through every file. An exception
                // anywhere in the pass spends one unit of reconnect and repeats the whole pass
                // while TryLoop is still true.
                do
                {
                    // Cancellation is only checked here, at the top of a pass, so a CancelAsync
                    // from the timeout takes effect only when the current pass or its 10 s error
                    // pause ends.
                    if (BG_FTP_WORK.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    try
                    {
                        txt_sys = new TextSystem();
                        ftp = new FtpSystem(ftp_host + ftp_port + ftp_path, ftp_user, ftp_pass);
                        // Every name in the listing is downloaded; unlike the folder branch, no
                        // STOCKINDATA filter is applied.
                        List<FileName> lFile = ftp.getFileList();
                        foreach (FileName fn in lFile)
                        {
                            // Reset for each file so that the previous file's final false does not
                            // skip this file's download loop.
                            TryLoop = true;
                            do
                            {
                                // sv_filesize stays 0 when check_size is OFF. Since OFF matches
                                // none of the comparisons below, the size test then passes for any
                                // download.
                                long sv_filesize = 0, dl_filesize = 0;
                                Boolean isSizeCheck = true;
                                if (check_size != "OFF")
                                {
                                    sv_filesize = ftp.FtpFileSize(fn.fName);
                                    BG_FTP_WORK.ReportProgress(0, string.Format("Ftp File name {0} size = {1} bytes", fn.fName, Convert.ToString(sv_filesize)));
                                }
                                else
                                {
                                    BG_FTP_WORK.ReportProgress(0, string.Format("Ftp File name {0} size : skip check size", fn.fName));
                                }
                                //START Download file---------------------------------------------------------------------------
                                txt_sys.CreateDirectory(path_backup);
                                BG_FTP_WORK.ReportProgress(0, "Ftp Download and Backup File name " + path_backup + fn.fName);
                                // Download retry: each failure raises limited_count, logs in red
                                // and sleeps 10 s. Counts 0 through 10 may still try, so at most
                                // 11 attempts are made before giving up.
                                while (TryLoop && limited_count <= limited_error)
                                {
                                    TryLoop = !ftp.download(fn.fName, (path_backup + fn.fName), out result);
                                    if (TryLoop)
                                    {
                                        limited_count++;
                                        BG_FTP_WORK.ReportProgress(1, "Error " + Convert.ToString(limited_count) + " Ftp Download File name " + fn.fName + " Description : " + result);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    else
                                    {
                                        limited_count = 0;
                                    }
                                }
                                // Captured before TryLoop is set back to true for the size-check
                                // stage. A true value means every attempt failed, and the file is
                                // dropped without being queued.
                                bool download_fail = TryLoop;
                                limited_count = 0;
                                TryLoop = true;
                                //END Download file-----------------------------------------------------------------------------
                                //Check Size file--------------------------------------------------------------------------------
                                dl_filesize = txt_sys.GetFileSize(path_backup + fn.fName);
                                BG_FTP_WORK.ReportProgress(0, "GetFile Size File name " + path_backup + fn.fName + Environment.NewLine + "-- Ftp size = " + Convert.ToString(sv_filesize) + " bytes" + Environment.NewLine + "-- Download size = " + Convert.ToString(dl_filesize) + " bytes");
                                isSizeCheck = true;
                                // The size rule is chosen by check_size. With SV>=DL, a server
                                // size of 1200 passes against a local 1200 but fails against a
                                // local 1300. Any other value, including OFF, accepts the file.
                                if (check_size == "SV>=DL")
                                {
                                    isSizeCheck = sv_filesize >= dl_filesize;
                                }
                                else if (check_size == "SV<=DL")
                                {
                                    isSizeCheck = sv_filesize <= dl_filesize;
                                }
                                else if (check_size == "SV=DL")
                                {
                                    isSizeCheck = sv_filesize == dl_filesize;
                                }
                                // Failed download: leave the do-while and move on. Nothing is
                                // deleted on the server and the name is not queued for import.
                                if (download_fail)
                                {
                                    TryLoop = false;
                                }
                                else if (isSizeCheck)
                                {
                                    result = "";
                                    BG_FTP_WORK.ReportProgress(0, "Download " + fn.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));
                                    BG_FTP_WORK.ReportProgress(0, "Ftp Delete " + fn.fName);
                                    // The short-circuit order matters. On success the counter is
                                    // not touched; on failure limited_count is compared and then
                                    // incremented, so counts 0 to 9 allow another try and at most
                                    // 11 delete calls are made in total.
                                    while (!ftp.delete(fn.fName, out result) && limited_count++ < limited_error)
                                    {
                                        BG_FTP_WORK.ReportProgress(1, "Ftp Delete Fail " + fn.fName);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    limited_count = 0;
                                    // Relies on the result text left by the last delete call:
                                    // empty is reported as complete in green, anything else as
                                    // fail in red.
                                    BG_FTP_WORK.ReportProgress(result == "" ? 0 : 1, "Ftp Delete " + fn.fName + (result == "" ? " complete....." : " fail.....") + GetDateUS("dd/MM/yyyy hh:mm:ss"));
                                    // The file is queued whether or not the server delete
                                    // succeeded, because the import reads the local backup copy,
                                    // not the server.
                                    list_file_name.Add(new FileName() { fName = fn.fName });
                                    TryLoop = false;
                                    // Each good file refills the reconnect budget, so failures
                                    // before it do not count against later passes.
                                    reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);//Call connect ftp again reset count
                                }
                                else
                                {
                                    // Size mismatch: drop the local copy and leave TryLoop true,
                                    // so the do-while downloads the same file again.
                                    BG_FTP_WORK.ReportProgress(1, "Error Download size delete back up and download again");
                                    txt_sys.DeleteFile(path_backup + fn.fName);
                                }
                                //End CHECK FILE SIZE -----------------------------------------------------------------------
                            } while (TryLoop);
                        }
                        // An empty listing ends the outer loop at once. When there were files,
                        // TryLoop is already false after the last one, so the loop ends either
                        // way.
                        if (lFile.Count == 0)
                        {
                            TryLoop = false;
                            reconnect = 0;//Call connect ftp again reset count
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the pass, including one from the listing or a size
                        // call, lands here and uses up one reconnect.
                        reconnect = reconnect - 1;
                        // Only the step that brings the count exactly to zero writes the type C
                        // connection error and the error file. The outer loop then ends because
                        // reconnect is no longer above zero.
                        if (reconnect == 0)
                        {
                            IF_SIE_ERROR_LOG data = new IF_SIE_ERROR_LOG();
                            data.VIN = "";
                            data.DEALER_ID = "";
                            data.ERROR_TYPE = "C";
                            data.FILENAME = "";
                            data.ERROR_DESCRIPTION = ex.Message;
                            data_sys = new DataSystem();
                            data_sys.Insert_IF_SIE_ERROR_LOG(data, out result, ref isComplete);
                            // Blocks this worker until the insert reports completion through the
                            // ref flag.
                            while (!isComplete)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                            // Appends pending connection-error text to the path_LogEmailError file
                            // rather than sending anything.
                            SendErrorConnectFtpMail();
                        }
                        BG_FTP_WORK.ReportProgress(1, "Error : " + ex.Message);
                        // The 10 s pause spaces out the reconnect attempts.
                        System.Threading.Thread.Sleep(wait_error * 1000);
                        BG_FTP_WORK.ReportProgress(0, "Reconnect " + Convert.ToString(reconnect));

                    }
                } while (TryLoop && reconnect > 0);
            }  //END FTP DOWNLOAD ---------------------------------------------------------------------------
            else //START COPY FROM DIR ------------------------------------------------------------
            {
                // Folder mode mirrors the FTP loop, but it copies from data_from, always compares
                // sizes for equality and deletes the source file itself after a good copy.
                do
                {
                    if (BG_FTP_WORK.CancellationPending)
                    {
                        e.Cancel = true;
                        // break instead of return, with the same effect: the worker ends with
                        // Cancel set.
                        break;
                    }
                    try
                    {
                        List<FileName> lFile = new List<FileName>();
                        txt_sys = new TextSystem();
                        FileInfo[] files = txt_sys.GetTextFileName(data_from);
                        foreach (FileInfo item in files)
                        {
                            FileName fn = new FileName() { fName = item.Name };
                            // A case-sensitive filter: only names containing STOCKINDATA are
                            // copied, and all other files stay in the folder untouched.
                            if (item.Name.IndexOf("STOCKINDATA") > -1)
                            {
                                lFile.Add(fn);
                            }
                        }
                        foreach (FileName fn in lFile)
                        {
                            //START Download file---------------------------------------------------------------------------
                            do
                            {
                                // The source size is read before copying and compared with the
                                // copy's size below.
                                long sv_filesize = txt_sys.GetFileSize(data_from + fn.fName);
                                long dl_filesize = 0;
                                BG_FTP_WORK.ReportProgress(0, "Directory File name " + fn.fName + " size = " + Convert.ToString(sv_filesize) + " bytes");
                                txt_sys.CreateDirectory(path_backup);
                                BG_FTP_WORK.ReportProgress(0, "Directory Download File name " + fn.fName);
                                // Same cap as the FTP loop: up to 11 copy attempts, with a 10 s
                                // pause after each failure.
                                while (TryLoop && limited_count <= limited_error)
                                {
                                    // data_from and path_backup are joined directly to the name,
                                    // so both must end with a separator.
                                    TryLoop = !txt_sys.FileCopy(data_from + fn.fName, path_backup + fn.fName, out result);
                                    if (TryLoop)
                                    {
                                        limited_count++;
                                        BG_FTP_WORK.ReportProgress(1, "Error " + Convert.ToString(limited_count) + " Directory Download File name " + fn.fName + " Description : " + result);
                                        System.Threading.Thread.Sleep(wait_error * 1000);
                                    }
                                    else
                                    {
                                        limited_count = 0;
                                    }
                                }
                                bool download_fail = TryLoop;
                                limited_count = 0;
                                TryLoop = true;
                                //END Download file-----------------------------------------------------------------------------
                                //Check Size file--------------------------------------------------------------------------------
                                dl_filesize = txt_sys.GetFileSize(path_backup + "\\" + fn.fName);
                                BG_FTP_WORK.ReportProgress(0, "File name " + fn.fName + Environment.NewLine + "-- Directory size = " + Convert.ToString(sv_filesize) + " bytes" + Environment.NewLine + "-- Download size = " + Convert.ToString(dl_filesize) + " bytes");
                                // Unlike the FTP branch, check_size is ignored here. The copy must
                                // match the source byte count exactly, for example 4096 against
                                // 4096.
                                if (download_fail)
                                {
                                    TryLoop = false;
                                }
                                else if (sv_filesize == dl_filesize)
                                {
                                    result = "";
                                    BG_FTP_WORK.ReportProgress(0, "Download " + fn.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));
                                    BG_FTP_WORK.ReportProgress(0, "Directory Delete " + fn.fName);
                                    // The source is removed only after the sizes match, so a copy
                                    // that never succeeded leaves the source in place for a later
                                    // run.
                                    txt_sys.DeleteFile(data_from + fn.fName);
                                    BG_FTP_WORK.ReportProgress(0, "Directory Delete " + fn.fName + " complete....." + GetDateUS("dd/MM/yyyy hh:mm:ss"));
                                    list_file_name.Add(new FileName() { fName = fn.fName });
                                    TryLoop = false;
                                    // Refills the failure countdown, as in the FTP branch.
                                    reconnect = Convert.ToInt16(ConfigurationManager.AppSettings["connect_ftp_fail"]);
                                }
                                else
                                {
                                    BG_FTP_WORK.ReportProgress(1, "Error Download size delete back up and download again");
                                    txt_sys.DeleteFile(path_backup + "\\" + fn.fName);
                                }
                            } while (TryLoop);
                        }
                        // With no matching files the pass ends, and reconnect is zeroed so the
                        // outer loop stops.
                        if (lFile.Count == 0)
                        {
                            TryLoop = false;
                            reconnect = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Error handling matches the FTP branch, including the type C log and the
                        // error file when the countdown reaches exactly zero.
                        reconnect = reconnect - 1;
                        if (reconnect == 0)
                        {
                            IF_SIE_ERROR_LOG data = new IF_SIE_ERROR_LOG();
                            data.VIN = "";
                            data.DEALER_ID = "";
                            data.ERROR_TYPE = "C";
                            data.FILENAME = "";
                            data.ERROR_DESCRIPTION = ex.Message;
                            data_sys = new DataSystem();
                            data_sys.Insert_IF_SIE_ERROR_LOG(data, out result, ref isComplete);
                            while (!isComplete)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                            SendErrorConnectFtpMail();
                        }
                        BG_FTP_WORK.ReportProgress(1, "Error : " + ex.Message);
                        System.Threading.Thread.Sleep(wait_error * 1000);
                        BG_FTP_WORK.ReportProgress(0, "Reconnect " + Convert.ToString(reconnect));
                    }
                } while (TryLoop && reconnect > 0);
            }//END COPY FROM DIR
        }

        //-------------------------------------------------------------------------------------------
        //BG_FTP_WORK ACTION END
        private void BG_FTP_WORK_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Code 1 marks an error and turns the whole text box red. The next normal message
            // turns it back, so the colour reflects only the latest line.
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;
            // Every progress line is also appended to the monthly log file.
            this.LogFile(Convert.ToString(e.UserState) + Environment.NewLine);
            this.SetLastPositionDisplay();
        }

        //-------------------------------------------------------------------------------------------
        private void BG_FTP_WORK_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork ends, whether it finished or was cancelled. The
            // Cancelled flag is not checked, so files fetched before a cancel are still imported.
            // The import runs on a background thread that sends its UI updates through Invoke, and
            // the filter absorbs the InvalidOperationException only once the form's handle is
            // gone.
            if (list_file_name.Count > 0)
            {
                //the window that time_out closes ends the run
                new Thread(() => { try { this.BG_IMPORTDATA_WORK(); } catch (InvalidOperationException) when (!this.IsHandleCreated) { } }) { IsBackground = true }.Start();

            }
            else
            {
                // Nothing was fetched: log that fact and let AutoClose either exit or re-enable
                // Start.
                txt_Display.Text += "Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
                this.LogFile("Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
                this.LogFile("//-------------------------------------------------------------//" + Environment.NewLine);
                this.AutoClose();
            }
            this.SetLastPositionDisplay();
        }

        // BG_IMPORTDATA_WORK save file data to temp tables ---------------------------------

        private void BG_IMPORTDATA_WORK()
        {
            //Insert to temp
            string result = "";
            // Set to false once here and shared by every insert below; each wait loop returns as
            // soon as it reads true.
            bool isComplete = false;
            // Runs on the background thread, in the order the files were downloaded.
            foreach (FileName fn in list_file_name)
            {
                BG_IMPORTDATA_WORK_ProgressChanged(0, "Insert Data to table ");
                // Parses the backup copy using the layout file. An error text is logged and
                // followed by a 10 s pause, but any rows that did come back are still imported.
                DataTable import_data = txt_sys.GetTextData(path_fileCsvFormat, (path_backup + "\\") + fn.fName, out result);
                if (result != "")
                {
                    BG_IMPORTDATA_WORK_ProgressChanged(1, result);
                    System.Threading.Thread.Sleep(wait_error * 1000);
                }
                // A null or empty table skips the file entirely, so no header row is written for
                // it.
                if (import_data != null && (import_data.Rows.Count > 0))
                {
                    IF_SIE_TEMP_HD dataHD = new IF_SIE_TEMP_HD();
                    dataHD.FILENAME = fn.fName;
                    // IFDATE is cut from the name. Upper-casing first lets the case-sensitive
                    // Replace match lower-case names. For STOCKINDATA_ABCDEFGHIJ.TXT the stem
                    // ABCDEFGHIJ loses two characters to ABCDEFGH, gains dashes to ABCD-EF-GH and
                    // keeps its first 10 characters. The stem needs at least ten characters for
                    // these string calls to succeed.
                    dataHD.IFDATE = fn.fName.ToUpper().Replace("STOCKINDATA_", "").Replace(".TXT", "");
                    dataHD.IFDATE = dataHD.IFDATE.Remove(dataHD.IFDATE.Length - 2);
                    dataHD.IFDATE = dataHD.IFDATE.Insert(4, "-");
                    dataHD.IFDATE = dataHD.IFDATE.Insert(7, "-");
                    dataHD.IFDATE = dataHD.IFDATE.Substring(0, 10);
                    // The header's totals start at zero.
                    dataHD.TOTAL_VIN = 0;
                    dataHD.STOCKIN_COMPLETE = 0;
                    data_sys = new DataSystem();
                    // If the header insert fails, that file's detail rows are skipped and the next
                    // file is tried.
                    if (!data_sys.Insert_IF_SIE_TEMP_HD(dataHD, out result, ref isComplete))
                    {
                        BG_IMPORTDATA_WORK_ProgressChanged(1, "Error Insert IF_SIE_TEMP_HD : " + result);
                        continue;
                    }
                    else
                    {
                        while (!isComplete)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }

                    // Item numbers continue after whatever already exists for this file name: if
                    // the highest is 3, the rows here get 4, 5, 6 and so on.
                    int itemNUM = data_sys.GetMaxItemNoSie_TR(fn.fName);
                    foreach (DataRow row in import_data.Rows)
                    {
                        //DEALER_ID
                        //    ,INVOICE_NO 
                        //    ,INVOICE_DATE
                        //    ,VIN
                        //    ,EXTERNAL_COLOR_CODE
                        //    ,TOT_PRICE
                        //    ,NET_COST
                        //    ,VAT_COST
                        //    ,TOT_COST
                        //    ,TAX_NO
                        //    ,TAX_DATE
                        //    ,RECEIVE_TAX_DATE
                        //    ,MODEL_CODE
                        //    ,DUE_DATE
                        //    ,KEY_NO
                        //    ,ENGINE_NO

                        IF_SIE_TEMP_TR detail = new IF_SIE_TEMP_TR();
                        detail.FILENAME = fn.fName;
                        detail.ITEM_NO = ++itemNUM;
                        // File columns are renamed on the way in. INVOICE_NO and INVOICE_DATE
                        // become DELIVERY_NO and DELIVERY_DATE, and EXTERNAL_COLOR_CODE becomes
                        // COLOR_CODE. TOT_PRICE, NET_COST, VAT_COST and TOT_COST become PRICELIST,
                        // NETPRICE, VATPRICE and TOTPRICE. Values stay raw text; BG_STOCK_WORK
                        // converts the prices later.
                        detail.DEALER_ID = Convert.ToString(row["DEALER_ID"]);
                        detail.DELIVERY_NO = Convert.ToString(row["INVOICE_NO"]);
                        detail.DELIVERY_DATE = Convert.ToString(row["INVOICE_DATE"]);
                        detail.VIN = Convert.ToString(row["VIN"]);
                        detail.MODEL_CODE = Convert.ToString(row["MODEL_CODE"]);
                        detail.COLOR_CODE = Convert.ToString(row["EXTERNAL_COLOR_CODE"]);
                        detail.ENGINE_NO = Convert.ToString(row["ENGINE_NO"]);
                        detail.KEY_NO = Convert.ToString(row["KEY_NO"]);
                        detail.DUEDATE = Convert.ToString(row["DUE_DATE"]);
                        detail.PRICELIST = Convert.ToString(row["TOT_PRICE"]);
                        detail.NETPRICE = Convert.ToString(row["NET_COST"]);
                        detail.VATPRICE = Convert.ToString(row["VAT_COST"]);
                        detail.TOTPRICE = Convert.ToString(row["TOT_COST"]);
                        detail.TAX_NO = Convert.ToString(row["TAX_NO"]);
                        detail.TAX_DATE = Convert.ToString(row["TAX_DATE"]);
                        detail.TAX_RECV_DATE = Convert.ToString(row["RECEIVE_TAX_DATE"]);
                        // Every temp row starts out marked as not stocked in.
                        detail.STOCKIN_COMPLETE = "N";
                        data_sys = new DataSystem();
                        // A failed detail insert is logged and followed by a pause, but the loop
                        // still moves on to the next row.
                        if (!data_sys.Insert_IF_SIE_TEMP_TR(detail, out result, ref isComplete))
                        {
                            BG_IMPORTDATA_WORK_ProgressChanged(1, "Error Insert IF_SIE_TEMP_TR : " + result);
                            System.Threading.Thread.Sleep(wait_error * 1000);
                        }
                        while (!isComplete)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                }
            }
            // This runs on the import thread, so the text box is updated through Invoke; LogFile
            // touches only disk and is called directly.
            this.Invoke((MethodInvoker)(() => txt_Display.Text += "Insert Data to table complete....."));
            this.LogFile("Insert Data to table complete.....");

            if (list_file_name.Count > 0)
            {
                // Hands off to the stock step on this same thread.
                this.BG_STOCK_WORK();
            }
            else
            {
                this.Invoke((MethodInvoker)(() => txt_Display.Text += "Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine));
                this.LogFile("Not Found File Data .... " + GetDateUS("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
                this.SetLastPositionDisplay();
            }
        }

        /// <summary>
        /// Thread-safe twin of the worker progress handler. Called off the UI thread, it re-invokes
        /// itself synchronously there, so the caller waits until the line is shown and logged.
        /// </summary>
        private void BG_IMPORTDATA_WORK_ProgressChanged(int ProgressPercentage, string UserState)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, string>(BG_IMPORTDATA_WORK_ProgressChanged), ProgressPercentage, UserState);
                return;
            }
            if (ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            txt_Display.Text += Convert.ToString(UserState) + Environment.NewLine;
            this.LogFile(Convert.ToString(UserState) + Environment.NewLine);
            this.SetLastPositionDisplay();
        }

        /// <summary>
        /// Second stage, on the import thread. It reads back each file's temp rows and, row by row,
        /// converts prices, rejects duplicates and posts the rest with ProcessStockIn, writing
        /// every reject to the error log as type S. It ends by writing the error file, logging the
        /// run time and calling AutoClose.
        /// </summary>
        private void BG_STOCK_WORK()
        {
            BG_STOCK_WORK_ProgressChanged(0, "Insert Data to Stock.......... " + GetDateUS("dd/MM/yyyy hh:mm:ss"));
            string result = "";
            bool isComplete = false;

            foreach (FileName fn in list_file_name)
            {

                // vendor_code is shared by the invoice and tax duplicate checks and by
                // ProcessStockIn.
                string vendor_code = ConfigurationManager.AppSettings["vendor_code"];
                data_sys = new DataSystem();
                DataTable dt_data = data_sys.GetSie_TR(fn.fName);
                // A file whose temp rows come back empty contributes nothing to the stock step.
                if (!data_sys.IsEmptyDataTable(dt_data))
                {
                    foreach (DataRow dr_row in dt_data.Rows)
                    {
                        IF_SIE_ERROR_LOG err_data = new IF_SIE_ERROR_LOG();
                        err_data.VIN = Convert.ToString(dr_row["VIN"]);
                        err_data.DEALER_ID = Convert.ToString(dr_row["DEALER_ID"]);
                        err_data.ERROR_TYPE = "S";
                        err_data.FILENAME = fn.fName;
                        // Prices are stored as digits with two implied decimals, so 150000 becomes
                        // 1500.00. Each conversion runs only if the one before it succeeded, and
                        // the converted text is written back into the row for the stock-in record.
                        dr_row["NETPRICE"] = ConvertDecimalFormat(Convert.ToString(dr_row["NETPRICE"]), out result).ToString();
                        if (result == "")
                            dr_row["VATPRICE"] = ConvertDecimalFormat(Convert.ToString(dr_row["VATPRICE"]), out result).ToString();
                        if (result == "")
                            dr_row["TOTPRICE"] = ConvertDecimalFormat(Convert.ToString(dr_row["TOTPRICE"]), out result).ToString();
                        if (result == "")
                            dr_row["PRICELIST"] = ConvertDecimalFormat(Convert.ToString(dr_row["PRICELIST"]), out result).ToString();
                        // On the first conversion error the row is logged against its VIN,
                        // followed by a 10 s pause, and skipped.
                        if (result != "")
                        {
                            err_data.ERROR_DESCRIPTION = result;
                            data_sys = new DataSystem();
                            BG_STOCK_WORK_ProgressChanged(1, "Insert Stock Data VIN " + err_data.VIN + "Convert Error : " + result);
                            data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                            while (!isComplete)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                            System.Threading.Thread.Sleep(wait_error * 1000);
                            continue;
                        }
                        //CHECK DULICATE DATA
                        data_sys = new DataSystem();
                        // Duplicate checks run in the order VIN, invoice (DELIVERY_NO), tax
                        // number, all keyed by DEALER_CODE, and the first true result rejects the
                        // row. A true with a non-empty result is treated as a check error, and its
                        // text is logged in place of the duplicate message.
                        if (data_sys.IsDuplicateVIN(Convert.ToString(dr_row["DEALER_CODE"]), err_data.VIN, out result))
                        {
                            if (result == "")
                            {
                                BG_STOCK_WORK_ProgressChanged(1, "Duplicate In Stock VIN : " + err_data.VIN);
                                err_data.ERROR_DESCRIPTION = "Duplicate In Stock VIN : " + err_data.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK_ProgressChanged(1, result + " : " + err_data.VIN);
                                err_data.ERROR_DESCRIPTION = result + " : " + err_data.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            System.Threading.Thread.Sleep(2000);
                        }
                        else if (data_sys.IsDuplicateInvoice(Convert.ToString(dr_row["DEALER_CODE"]), Convert.ToString(dr_row["DELIVERY_NO"]), vendor_code, out result))
                        {
                            if (result == "")
                            {
                                BG_STOCK_WORK_ProgressChanged(1, "Duplicate In Stock DELIVERY NO : " + Convert.ToString(dr_row["DELIVERY_NO"]));
                                err_data.ERROR_DESCRIPTION = "Duplicate In Stock DELIVERY NO : " + Convert.ToString(dr_row["DELIVERY_NO"]);
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK_ProgressChanged(1, result + " : " + err_data.VIN);
                                err_data.ERROR_DESCRIPTION = result + " : " + err_data.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            System.Threading.Thread.Sleep(2000);
                        }
                        else if (data_sys.IsDuplicateTax(Convert.ToString(dr_row["DEALER_CODE"]), Convert.ToString(dr_row["TAX_NO"]), vendor_code, out result))
                        {
                            if (result == "")
                            {
                                BG_STOCK_WORK_ProgressChanged(1, "Duplicate In Stock TAX NO : " + Convert.ToString(dr_row["TAX_NO"]));
                                err_data.ERROR_DESCRIPTION = "Duplicate In Stock TAX NO : " + Convert.ToString(dr_row["TAX_NO"]);
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            else
                            {
                                BG_STOCK_WORK_ProgressChanged(1, result + " : " + err_data.VIN);
                                err_data.ERROR_DESCRIPTION = result + " : " + err_data.VIN;
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            System.Threading.Thread.Sleep(2000);
                        }
                        //END CHECK DULICATE DATA
                        else
                        {
                            // Read for each row; vat_rate is parsed with the current culture's
                            // decimal rules.
                            string insert_id = ConfigurationManager.AppSettings["insert_id"];
                            decimal vat_rate = Convert.ToDecimal(ConfigurationManager.AppSettings["vat_rate"]);
                            IF_SIE_TEMP_TR detail = new IF_SIE_TEMP_TR();
                            // The stock-in record is rebuilt from the row read back, so the
                            // converted price strings and the stored ITEM_NO are what get posted.
                            detail.FILENAME = Convert.ToString(dr_row["FILENAME"]);
                            detail.ITEM_NO = Convert.ToInt32(dr_row["ITEM_NO"]);
                            detail.DEALER_ID = Convert.ToString(dr_row["DEALER_ID"]);
                            detail.DELIVERY_NO = Convert.ToString(dr_row["DELIVERY_NO"]);
                            detail.DELIVERY_DATE = Convert.ToString(dr_row["DELIVERY_DATE"]);
                            detail.VIN = Convert.ToString(dr_row["VIN"]);
                            detail.MODEL_CODE = Convert.ToString(dr_row["MODEL_CODE"]);
                            detail.COLOR_CODE = Convert.ToString(dr_row["COLOR_CODE"]);
                            detail.ENGINE_NO = Convert.ToString(dr_row["ENGINE_NO"]);
                            detail.KEY_NO = Convert.ToString(dr_row["KEY_NO"]);
                            detail.DUEDATE = Convert.ToString(dr_row["DUEDATE"]);
                            detail.PRICELIST = Convert.ToString(dr_row["PRICELIST"]);
                            detail.NETPRICE = Convert.ToString(dr_row["NETPRICE"]);
                            detail.VATPRICE = Convert.ToString(dr_row["VATPRICE"]);
                            detail.TOTPRICE = Convert.ToString(dr_row["TOTPRICE"]);
                            detail.TAX_NO = Convert.ToString(dr_row["TAX_NO"]);
                            detail.TAX_DATE = Convert.ToString(dr_row["TAX_DATE"]);
                            detail.TAX_RECV_DATE = Convert.ToString(dr_row["TAX_RECV_DATE"]);

                            data_sys = new DataSystem();
                            // Cleared so that the wait below tracks this ProcessStockIn call
                            // rather than an earlier insert.
                            isComplete = false;
                            if (data_sys.ProcessStockIn(detail, Convert.ToString(dr_row["DEALER_CODE"]), Convert.ToString(dr_row["BRANCH_CODE"]), vendor_code, insert_id, vat_rate, out result, ref isComplete))
                            {
                                BG_STOCK_WORK_ProgressChanged(0, "In Stock DEALER_ID : " + detail.DEALER_ID + " DEALER_CODE : " + Convert.ToString(dr_row["DEALER_CODE"]) + " BRANCH_CODE : " + Convert.ToString(dr_row["BRANCH_CODE"]) + " VIN : " + err_data.VIN + " Success......");
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                                System.Threading.Thread.Sleep(1000);
                            }
                            else
                            {
                                // Failed stock-in: the description from ProcessStockIn is logged
                                // against the VIN, then a 10 s pause follows.
                                BG_STOCK_WORK_ProgressChanged(1, "Error In Stock VIN : " + err_data.VIN + " : " + result);
                                err_data.ERROR_DESCRIPTION = result;
                                data_sys.Insert_IF_SIE_ERROR_LOG(err_data, out result, ref isComplete);
                                while (!isComplete)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                                System.Threading.Thread.Sleep(wait_error * 1000);
                            }
                        }
                    }
                }
            }
            //SENT MAIL ERROR------ 
            string send_result = this.SendErrorMail();
            if (send_result != "")
            {
                BG_STOCK_WORK_ProgressChanged(1, "Send email error: " + send_result);
            }

            //SENT MAIL ERROR-END----------
            program_end = DateTime.Now;
            // The duration is shown in whole minutes once at least one has passed, else in
            // seconds: 2 min 30 s gives 2 Minutes, and 45 s gives 45 Seconds.
            TimeSpan diff = program_end - program_start;
            int minutes = (int)diff.TotalMinutes;
            int seconds = diff.Seconds;
            string diff_time = minutes > 0 ? minutes.ToString() + " Minutes" : seconds.ToString() + " Seconds";
            // These stamps use the current culture and the 12-hour hh field, unlike the en-US
            // stamps from GetDateUS.
            this.Invoke((MethodInvoker)(() => txt_Display.Text = txt_Display.Text + "Program Program SIE Interfac start : " + program_start.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine));
            this.LogFile("Program Program SIE Interfac start : " + program_start.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
            this.Invoke((MethodInvoker)(() => txt_Display.Text = txt_Display.Text + "Program Program SIE Interfac end : " + program_end.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine));
            this.LogFile("Program Program SIE Interfac end : " + program_end.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
            this.Invoke((MethodInvoker)(() => txt_Display.Text = txt_Display.Text + "Program Program SIE Interfac proess : " + diff_time + Environment.NewLine));
            this.LogFile("Program Program SIE Interfac proess : " + diff_time + Environment.NewLine);
            this.LogFile("//-------------------------------------------------------------//" + Environment.NewLine);
            this.SetLastPositionDisplay();
            // Ends the run: exits when auto_close is ON, otherwise re-enables Start.
            this.AutoClose();
        }

        /// <summary>
        /// Same marshalling pattern as BG_IMPORTDATA_WORK_ProgressChanged, used for messages from
        /// the stock step.
        /// </summary>
        private void BG_STOCK_WORK_ProgressChanged(int ProgressPercentage, string UserState)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, string>(BG_STOCK_WORK_ProgressChanged), ProgressPercentage, UserState);
                return;
            }
            if (ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;
            else
                txt_Display.ForeColor = Color.GreenYellow;
            txt_Display.Text += Convert.ToString(UserState) + Environment.NewLine;
            this.LogFile(Convert.ToString(UserState) + Environment.NewLine);
            this.SetLastPositionDisplay();
        }

        //BG_Timeout  ---------------------------------------------------------------------------


        private void BG_Timeout_DoWork(object sender, DoWorkEventArgs e)
        {
            // Any exception, such as a non-numeric time_out, is reported and ends DoWork, which
            // still raises RunWorkerCompleted and closes the form.
            try
            {
                // A missing time_out converts to 0, so the loop returns on its first check and the
                // window closes immediately.
                int time_out = Convert.ToInt32(ConfigurationManager.AppSettings["time_out"]);
                while (true)
                {
                    // program_start is re-read on every check, so pressing Start, which resets it,
                    // pushes the deadline back. Checks come every 10 s: with time_out 30, a check
                    // at 29 min 55 s continues and the one at 30 min 5 s closes.
                    TimeSpan diff = DateTime.Now - program_start;
                    int minutes = (int)diff.TotalMinutes;
                    if (minutes >= time_out)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(wait_error * 1000);
                }
            }
            catch (Exception ex)
            {
                BG_Timeout.ReportProgress(1, ex.Message + " Timeout");
            }
        }

        //-------------------------------------------------------------------------------------------
        //BG_Timeout ACTION 
        private void BG_Timeout_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Unlike the other handlers, this one neither resets the colour nor writes to the log
            // file.
            if (e.ProgressPercentage == 1)
                txt_Display.ForeColor = Color.Red;

            txt_Display.Text += Convert.ToString(e.UserState) + Environment.NewLine;
            this.SetLastPositionDisplay();
        }

        //-------------------------------------------------------------------------------------------
        private void BG_Timeout_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            txt_Display.Text += "Timeout Expired " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine;
            this.LogFile("Timeout Expired " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + Environment.NewLine);
            this.SetLastPositionDisplay();
            // CancelAsync only sets a flag that the download loop checks at the top of a pass, and
            // Close follows at once without waiting for the worker.
            if (BG_FTP_WORK.IsBusy && BG_FTP_WORK.WorkerSupportsCancellation == true)
            {
                BG_FTP_WORK.CancelAsync();
            }
            this.Close();
        }

        //private function
        private string GetDateUS(string format = "dd/MM/yyyy hh:mm:ss")
        {
            // A fixed en-US culture keeps the / separators the same whatever the machine's
            // regional settings; hh is the 12-hour field.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-us");
            return DateTime.Now.ToString(format, culture);
        }

        /// <summary>
        /// Treats the text as an integer with two implied decimals: 12345 becomes 123.45 by
        /// inserting a point two characters from the end. Null or non-numeric text, or text shorter
        /// than two characters, throws inside the try, so the method returns 0 with the exception
        /// message in error.
        /// </summary>
        private decimal ConvertDecimalFormat(string data, out string error)
        {
            error = "";
            try
            {
                int len = data.Length;
                data = data.Insert(len - 2, ".");
                return Convert.ToDecimal(data);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return 0;
            }
        }

        //------write log----------------
        private void LogFile(String message)
        {
            // Creates the folder if needed and appends to one file per month, named Log_ plus the
            // yyMM stamp. It is called from both threads and replaces the shared txt_sys on each
            // call.
            txt_sys = new TextSystem();
            txt_sys.CreateDirectory(path_log);
            txt_sys.CreateAppendTextFile((path_log + "Log_" + GetDateUS("yyMM") + ".txt"), message);
        }

        /// <summary>
        /// Collects each queued file's error text through GetErrorData and appends it, preceded by
        /// a newline, to the path_LogEmailError file. The folder and file are created when absent.
        /// Nothing is mailed, and an empty string is returned on every path.
        /// </summary>
        private string SendErrorMail()
        {
            string list_data = "";
            foreach (FileName fn in list_file_name)
            {
                data_sys = new DataSystem();
                list_data += data_sys.GetErrorData(fn.fName);
            }
            if (list_data != "")
            {
                string savepath = ConfigurationManager.AppSettings["path_LogEmailError"];
                // The folder is everything before the last backslash, so the setting must contain
                // at least one backslash.
                int index_split = savepath.LastIndexOf("\\");
                string folder = savepath.Substring(0, index_split);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                if (File.Exists(savepath))
                {
                    File.AppendAllText(savepath, Environment.NewLine + list_data);
                }
                else
                {
                    File.WriteAllText(savepath, list_data);
                }
            }
            return "";
        }

        /// <summary>
        /// Same file-writing steps as SendErrorMail, but the text comes from GetErrorConnectFtpData
        /// instead of per-file errors.
        /// </summary>
        private string SendErrorConnectFtpMail()
        {
            string list_data = "";
            data_sys = new DataSystem();
            list_data += data_sys.GetErrorConnectFtpData();
            if (list_data != "")
            {
                string savepath = ConfigurationManager.AppSettings["path_LogEmailError"];
                int index_split = savepath.LastIndexOf("\\");
                string folder = savepath.Substring(0, index_split);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                if (File.Exists(savepath))
                {
                    File.AppendAllText(savepath, Environment.NewLine + list_data);
                }
                else
                {
                    File.WriteAllText(savepath, list_data);
                }
            }
            return "";
        }

        /// <summary>
        /// Builds an Email from the mail_* settings with a timestamped subject and returns whatever
        /// SendEmail returns; anonymous set to ON is passed as its flag.
        /// </summary>
        private string SendMail(string message)
        {
            EmailSystem email_sys = new EmailSystem();
            Email email = new Email();
            email.mail_from = ConfigurationManager.AppSettings["mail_from"];
            email.mail_password = ConfigurationManager.AppSettings["mail_password"];
            email.mail_server = ConfigurationManager.AppSettings["mail_server"];
            email.mail_port = ConfigurationManager.AppSettings["mail_port"];
            email.display_name = ConfigurationManager.AppSettings["display_name"];
            email.mail_to = ConfigurationManager.AppSettings["mail_to"];
            email.mail_subject = ConfigurationManager.AppSettings["mail_subject"] + "_" + this.GetDateUS("dd/MM/yyyy hh:mm:ss");
            email.mail_message = message;
            return email_sys.SendEmail(email, anonymous == "ON");
        }

        /// <summary>
        /// Marshals to the UI thread first, because the stock step calls it from the import thread.
        /// With auto_close ON the application exits; Start is re-enabled either way.
        /// </summary>
        private void AutoClose()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(AutoClose));
                return;
            }
            if (auto_close == "ON")
            {
                Application.Exit();
                this.Close();
            }
            btn_start.Enabled = true;
        }

        /// <summary>
        /// Puts the caret at the end and scrolls there so the newest line stays visible. It is
        /// marshalled because both threads call it.
        /// </summary>
        private void SetLastPositionDisplay()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(SetLastPositionDisplay));
                return;
            }
            int len = txt_Display.Text.Length;
            txt_Display.Select(len, 0);
            txt_Display.ScrollToCaret();
        }

        /// <summary>
        /// Manual start: re-reads every setting and replaces both workers before starting the
        /// download pass, without checking auto_process. The new timeout worker is wired but not
        /// started. The one from load keeps running, and because it reads program_start on each
        /// check, the reset below extends its deadline.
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
            path_fileCsvFormat = Path.GetDirectoryName(Application.ExecutablePath) + ConfigurationManager.AppSettings["fileCsvFormat"];
            BG_FTP_WORK = new System.ComponentModel.BackgroundWorker();
            BG_FTP_WORK.WorkerReportsProgress = true;
            BG_FTP_WORK.WorkerSupportsCancellation = true;
            BG_FTP_WORK.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BG_FTP_WORK_DoWork);
            BG_FTP_WORK.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BG_FTP_WORK_ProgressChanged);
            BG_FTP_WORK.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BG_FTP_WORK_RunWorkerCompleted);

            BG_Timeout = new System.ComponentModel.BackgroundWorker();
            BG_Timeout.WorkerReportsProgress = true;
            BG_Timeout.WorkerSupportsCancellation = true;
            BG_Timeout.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BG_Timeout_DoWork);
            BG_Timeout.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BG_Timeout_ProgressChanged);
            BG_Timeout.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BG_Timeout_RunWorkerCompleted);

            program_start = DateTime.Now;
            // As at load, a hidden window forces auto_close ON so that the pass ends by exiting.
            if (show_program == "OFF")
            {
                auto_close = "ON";
                this.Hide();
            }
            btn_start.Enabled = false;
            if (!BG_FTP_WORK.IsBusy)
            {
                BG_FTP_WORK.RunWorkerAsync();
            }
        }
    }
}
