/*
 * Forwards log calls to LoggerNet.Log with the same level names. Every call runs under one shared
 * lock, and any exception the logger throws is caught and dropped, so a logging failure never
 * reaches the caller.
 */
using System;
using LoggerNet;

namespace BackupAndRestoreDb
{
    public static class Log
    {
        public static void Critical(string mess)
        {
            // The lock is taken outside the try, so the whole LoggerNet call and its empty catch
            // run while the lock is held. The other five methods follow the same pattern.
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Critical(mess);
                }
                catch
                {
                }
        }

        public static void Debug(string mess)
        {
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Debug(mess);
                }
                catch
                {
                }
        }

        public static void Error(string mess)
        {
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Error(mess);
                }
                catch
                {
                }
        }

        public static void Exception(System.Exception ex)
        {
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Exception(ex);
                }
                catch
                {
                }
        }

        /// <summary>
        /// Info is the only method that takes format arguments, and it passes varArgs to LoggerNet
        /// unchanged.
        /// </summary>
        public static void Info(string mess, params object[] varArgs)
        {
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Info(mess, varArgs);
                }
                catch
                {
                }
        }

        public static void Trace(string mess)
        {
            lock (_lockObject)
                try
                {
                    LoggerNet.Log.Trace(mess);
                }
                catch
                {
                }
        }

        /// <summary>
        /// All six methods share this one object, so only one call from this class can be inside
        /// LoggerNet at a time.
        /// </summary>
        private static object _lockObject = new object();
    }
}
