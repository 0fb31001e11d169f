/*
 * Lists, sizes, downloads and deletes files at one FTP location, using the base URL and login
 * given to the constructor. Every operation goes through GetResponse, which appends the file name
 * to the base URL, sets the FTP method and credentials, and sends the request in binary mode.
 * download and delete catch any exception and return false with its message in the out parameter,
 * while getFileList and FtpFileSize let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace OBTETIX.CoreSIE
{
    public class FtpSystem
    {
        private string url;
        private string user;
        private string password;

        public FtpSystem(string url, string user, string password)
        {
            this.url = url;
            this.user = user;
            this.password = password;
        }

        private FtpWebResponse GetResponse(string file_name, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url + file_name);
            request.Method = method;
            request.Credentials = new NetworkCredential(user, password);
            request.UseBinary = true;
            return (FtpWebResponse)request.GetResponse();
        }

        public List<FileName> getFileList()
        {
            List<FileName> list = new List<FileName>();
            // An empty name lists the base URL itself, so url must name the folder to list.
            using (FtpWebResponse response = GetResponse("", WebRequestMethods.Ftp.ListDirectory))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are skipped and names are trimmed of surrounding spaces before
                    // being wrapped.
                    if (line.Trim() != "") list.Add(new FileName() { fName = line.Trim() });
                }
            }
            return list;
        }

        public long FtpFileSize(string file_name)
        {
            using (FtpWebResponse response = GetResponse(file_name, WebRequestMethods.Ftp.GetFileSize))
            {
                return response.ContentLength;
            }
        }

        public bool download(string file_name, string path_local, out string error)
        {
            error = "";
            try
            {
                using (FtpWebResponse response = GetResponse(file_name, WebRequestMethods.Ftp.DownloadFile))
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = File.Create(path_local))
                {
                    stream.CopyTo(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public bool delete(string file_name, out string error)
        {
            error = "";
            try
            {
                using (GetResponse(file_name, WebRequestMethods.Ftp.DeleteFile))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
