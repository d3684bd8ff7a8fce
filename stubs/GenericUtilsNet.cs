// Stand-in for the phone system maker's GenericUtilsNet library (installation paths and host
// look-ups). Not the real library: a small replacement written from this program's calls.
using System;
using System.Configuration;
using System.IO;

namespace GenericUtilsNet
{
    public static class GlobalProperties
    {
        static string _programsPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The folder the program runs from (the install folder's Bin).</summary>
        public static void SetProgramsPath(string path, bool b)
        {
            _programsPath = path;
        }

        /// <summary>The install folder: the parent of the programs path.</summary>
        public static string AppPath
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(_programsPath).TrimEnd(Path.DirectorySeparatorChar)); }
        }

        /// <summary>The phone system's data folder; an installation keeps it in the install folder.</summary>
        public static string AppDataPath
        {
            get { return AppPath; }
        }

        /// <summary>The tenant this installation serves, from the program's config file; empty on a single-tenant system.</summary>
        public static string TenantName
        {
            get { return ConfigurationManager.AppSettings["TenantName"] ?? string.Empty; }
        }

        /// <summary>The phone system's key under HKLM.</summary>
        public static string RegPath
        {
            get { return @"SOFTWARE\BRIVOLIA\PhoneSystem"; }
        }
    }

    public static class GlobalFcts
    {
        /// <summary>No such web server service is installed on this host.</summary>
        public static bool IsCassiniInstl()
        {
            return false;
        }

        /// <summary>The name of the web server service, which this host does not have.</summary>
        public static string GetAbyssName()
        {
            return string.Empty;
        }
    }
}
