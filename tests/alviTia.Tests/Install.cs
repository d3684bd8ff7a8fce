using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using GenericUtilsNet;
using Xunit;

// The jobs share the program's static state (install path, phone system, log), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupAndRestoreDb.Tests
{
    /// <summary>
    /// A new temporary installation for a test: Bin with the stand-in installation's files and the
    /// data folder the backup reads, a newly installed phone system; the program is pointed at it
    /// the way Program.Main does.
    /// </summary>
    static class Install
    {
        public static string Make()
        {
            string root = Path.Combine(Path.GetTempPath(), "alviTia" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(root, "Bin");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(Path.Combine(root, "Data", "Http", "Interface", "ivr"));
            Directory.CreateDirectory(Path.Combine(root, "Data", "Http", "Interface", "provisioning"));
            Directory.CreateDirectory(Path.Combine(root, "Data", "LocalPhoneDevices"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRIVOLIATunnel.ini"), Path.Combine(bin, "BRIVOLIATunnel.ini"));
            GlobalProperties.SetProgramsPath(bin, false);
            return root;
        }

        /// <summary>Writes a zip at path from entry names and their texts, given in pairs.</summary>
        public static string Zip(string path, params string[] entries)
        {
            using (ZipOutputStream z = new ZipOutputStream(File.Create(path)))
                for (int i = 0; i < entries.Length; i += 2)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(entries[i + 1]);
                    z.PutNextEntry(new ZipEntry(entries[i]));
                    z.Write(bytes, 0, bytes.Length);
                }
            return path;
        }

        /// <summary>Calls a private instance method; what it throws comes out as itself.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Runs the hidden console front end as Program.Main does and returns what it printed.</summary>
        public static string Hidden(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                bool initialized = true;
                BackupAndRestoreConsole.BackUpRestore front = new BackupAndRestoreConsole.BackUpRestore(ref initialized);
                Assert.True(initialized);
                front.LoadArgs(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    /// <summary>A front end for driving the controller directly: it records every message and never blocks.</summary>
    class Recorder : BkRInterface
    {
        public readonly List<string> Messages = new List<string>();
        public bool InclVoicePropts { get; set; }
        public bool InclCallRecording { get { return false; } }
        public bool InclVoiceMail { get { return false; } }
        public bool InclCallHist { get { return false; } }
        public bool InclFirmware { get { return false; } }
        public bool ActiveSync { get { return false; } }
        public bool HasInterface { get { return false; } }
        public void AddMessToDbListView(string mess) { lock (Messages) Messages.Add(mess); }
        public void AddMessToFilesListView(string mess) { AddMessToDbListView(mess); }
        public void AddFinishMessage(string mess, Color c, FontStyle fs, Font f) { AddMessToDbListView(mess); }
        public void SetStatusMessage(string mess) { AddMessToDbListView(mess); }
        public void ShowMessageBox(string mess, MessageBoxIcon iconType) { AddMessToDbListView(mess); }
        public void SetProgressVisible(bool visible, bool nonEnding, string str) { }
        public void SetProgressionValue(int value) { }
        public void SetFileProgressVisible(bool visible, bool nonEnding, string str) { }
        public void SetFileProgressValue(int value) { }
        public void OperationCompleted() { }
    }
}
