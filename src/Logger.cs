/*
 * Appends timestamped lines to a text file in one of two ways: an instance keeps one writer open
 * from construction until Close, while the static method opens, writes and closes the file for
 * each message. Any exception is caught and dropped, so callers never see a logging error.
 */
using System;
using System.IO;

namespace BackupAndRestoreDb
{
    public class Logger
    {
        /// <summary>
        /// If the constructor fails this stays null, and WriteLog and Close then catch the
        /// resulting exception and write nothing.
        /// </summary>
        StreamWriter sw;

        public Logger(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    FileStream f = File.Create(filePath);
                    f.Close();
                }

				sw = File.AppendText(filePath);
            }
            catch (Exception ex)
            {
            }
        }


        public void WriteLog(string message)
        {
            try
            {
                DateTime dateFile = DateTime.Now;
                // The line holds local time with colon-separated date fields, then a pipe, then
                // the message. The text may stay buffered until Close flushes it.
                sw.WriteLine(dateFile.ToString("yyyy:MM:dd HH:mm:ss") + "|" + message);
            }
            catch (System.Exception ex) { }
        }

        public void Close()
        {

            try
            {
                sw.Flush();
                sw.Close();
            }
            catch (System.Exception ex)
            {
            }
        }

        public static void LoggMess(string mess, string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    FileStream f = File.Create(filePath);
                    f.Close();
                }

                // The file is opened afresh on each call, so no handle is held between messages.
                StreamWriter _SW = File.AppendText(filePath);
                DateTime dateFile = DateTime.Now;
                _SW.WriteLine(dateFile.ToString("yyyy:MM:dd HH:mm:ss") + "|" + mess);
                _SW.Flush();
                _SW.Close();
            }
            catch (System.Exception ex)
            {
            }
        }
    }
}
