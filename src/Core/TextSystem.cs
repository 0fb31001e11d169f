/*
 * Does local file work: creating folders, appending text, sizing, deleting, listing .txt files,
 * copying, and reading comma-separated data into a DataTable. Every path it opens goes through
 * Local first, so Windows-style paths with backslashes work on other systems. FileCopy and
 * GetTextData catch exceptions and return the message through an out error string instead of
 * throwing.
 */
using System;
using System.Data;
using System.IO;

namespace OBTETIX.CoreSIE
{
    public class TextSystem
    {
        /// <summary>
        /// The settings' Windows folders (Log\, Backup\) on any system
        /// </summary>
        private static string Local(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public void CreateDirectory(string path)
        {
            if (!Directory.Exists(Local(path)))
            {
                Directory.CreateDirectory(Local(path));
            }
        }

        public void CreateAppendTextFile(string path, string text)
        {
            // AppendAllText creates a missing file, so the first write needs no separate create
            // step.
            File.AppendAllText(Local(path), text);
        }

        public long GetFileSize(string path)
        {
            FileInfo file = new FileInfo(Local(path));
            // A missing file gives 0, the same as an empty one.
            return file.Exists ? file.Length : 0;
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(Local(path)))
            {
                File.Delete(Local(path));
            }
        }

        public FileInfo[] GetTextFileName(string path)
        {
            return new DirectoryInfo(Local(path)).GetFiles("*.txt");
        }

        public bool FileCopy(string source, string dest, out string error)
        {
            error = "";
            try
            {
                File.Copy(Local(source), Local(dest), true);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Columns from the first line of the format file, rows from the data file (comma-separated)
        /// </summary>
        public DataTable GetTextData(string path_format, string path_data, out string error)
        {
            error = "";
            try
            {
                DataTable dt = new DataTable();
                // Only the first line of the format file names the columns; a format file with no
                // lines throws here, which comes back as null with the message in error.
                foreach (string column in File.ReadAllLines(Local(path_format))[0].Split(','))
                {
                    dt.Columns.Add(column.Trim());
                }

                string[] lines = File.ReadAllLines(Local(path_data));
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim() == "") continue;

                    string[] fields = lines[i].Split(',');
                    if (fields.Length != dt.Columns.Count)
                    {
                        error += "Data Text File " + Path.GetFileName(path_data) + " line " + (i + 1) + " has " + fields.Length + " fields, format has " + dt.Columns.Count + Environment.NewLine;
                        continue;
                    }
                    dt.Rows.Add(Array.ConvertAll(fields, f => (object)f.Trim()));
                }
                return dt;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }
    }
}
