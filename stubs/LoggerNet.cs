// Stand-in for the maker's LoggerNet logging library. Not the real library: a small replacement
// written from this program's calls; it hands each line on to the program's own Logger.
using System;
using System.IO;
using BackupAndRestoreDb;

namespace LoggerNet
{
    public static class Log
    {
        /// <summary>Message levels, as bits of the severity level mask.</summary>
        [Flags]
        public enum Severity
        {
            SEV_CRITICAL = 1,
            SEV_ERROR = 2,
            SEV_INFO = 4,
            SEV_DEBUG = 8,
            SEV_TRACE = 16,
            SEV_ALL = 0xFFFF
        }

        /// <summary>Largest size of the log file in KB; a larger file is moved aside to FILE.old.</summary>
        public static int mMaxSize = 2048;

        static string _path;
        static int _level = (int)Severity.SEV_ALL;

        public static void Init(string path, Severity severity, int level)
        {
            _path = path;
            SetSeverityLevel(severity, level);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        /// <summary>Keeps the levels of the given severity that the level mask holds.</summary>
        public static void SetSeverityLevel(Severity severity, int level)
        {
            _level = (int)severity & level;
        }

        public static void Critical(string mess) { Write(Severity.SEV_CRITICAL, mess); }
        public static void Error(string mess) { Write(Severity.SEV_ERROR, mess); }
        public static void Debug(string mess) { Write(Severity.SEV_DEBUG, mess); }
        public static void Trace(string mess) { Write(Severity.SEV_TRACE, mess); }
        public static void Exception(Exception ex) { Write(Severity.SEV_ERROR, ex.ToString()); }

        public static void Info(string mess, params object[] args)
        {
            Write(Severity.SEV_INFO, args == null || args.Length == 0 ? mess : string.Format(mess, args));
        }

        static void Write(Severity severity, string mess)
        {
            if (_path == null || (_level & (int)severity) == 0)
                return;
            FileInfo file = new FileInfo(_path);
            if (file.Exists && mMaxSize > 0 && file.Length > mMaxSize * 1024L)
            {
                File.Delete(_path + ".old");
                file.MoveTo(_path + ".old");
            }
            Logger.LoggMess(string.Format("{0}|{1}", severity.ToString().Substring(4), mess), _path);
        }
    }
}
