/*
 * Runs a backup or restore from command-line arguments with no window, acting as the BkRInterface
 * callback target for BkUpRController. The constructor creates the controller and passes itself
 * in. LoadArgs then sets the include flags, which are exposed through the Incl* and ActiveSync
 * properties, starts the controller's worker thread and blocks until it ends. The progress and
 * message callbacks either print a console line or do nothing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BackupAndRestoreDb;

namespace BackupAndRestoreConsole
{
    public class BackUpRestore : BkRInterface
    {
        bool _inclCallRecording;
        bool _inclVoiceMail;
        bool _inclVoicePropts;
        bool _inclCallHist;
        bool _inclFirmware;
        bool _activeSync;
        string filePath;
        BkUpRController _controller;

        /// <summary>
        /// loadArgs is set to false only when creating the controller throws, so a caller that
        /// passes true can tell whether a controller exists for LoadArgs to use. All flags start
        /// false, so only options passed to LoadArgs turn anything on.
        /// </summary>
        public BackUpRestore(ref bool loadArgs)
        {
            _inclCallRecording = false;
            _inclVoiceMail = false;
            _inclVoicePropts = false;
            _inclCallHist = false;
            _inclFirmware = false;
            _activeSync = false;
            try
            {
                _controller = new BkUpRController(this);
            }
            catch (Exception)
            {
                Console.Write("Please setup db connnection file and restart the application");
                loadArgs = false;
            }
        }

        /// <summary>
        /// Reads args[0] before any length check, so at least one argument is expected. The hidden
        /// marker is matched with Contains, so both "hidden" and "/hidden" are stripped; e.g.
        /// {"/hidden","backup","c:\\b.zip","/firmware"} becomes {"backup","c:\\b.zip","/firmware"}.
        /// Returns early without starting any work after a bad path, bad arguments or printing
        /// usage.
        /// </summary>
        public void LoadArgs(params string[] args)
        {
            string[] cmdArgs;
            Thread worker = null;
            if (args[0].ToLower().Contains("hidden"))
            {
                cmdArgs = new string[args.Length - 1];
                Array.Copy(args, 1, cmdArgs, 0, cmdArgs.Length);
            }
            else
            {
                cmdArgs = new string[args.Length];
                Array.Copy(args, cmdArgs, args.Length);
            }

            // Fewer than two remaining arguments can only be a help request; every other form
            // needs a command followed by a path.
            if (cmdArgs.Length >= 2)
            {
                if (cmdArgs[0].ToLower().Equals("backup"))
                {
                    filePath = cmdArgs[1];
                    // Only the directory part is checked: for "c:\\backup.zip" it is "c:\\". A
                    // bare file name yields an empty directory name, which Directory.Exists
                    // rejects. The file itself need not exist yet.
                    if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                    {
                        Console.Write("Please provide a valid file path");
                        return;
                    }
                    // Options are matched by substring in a fixed order, so "/callrecordings" sets
                    // the recordings flag and "/voiceprompts" the prompts flag. An option whose
                    // text equals the command or the path is skipped, and unknown options are
                    // ignored without any message.
                    foreach (string option in cmdArgs)
                    {
                        if (option == cmdArgs[0] || option == cmdArgs[1])
                            continue;
                        string lower = option.ToLower();
                        if (lower.Contains("prompts"))
                            _inclVoicePropts = true;
                        else if (lower.Contains("recordings"))
                            _inclCallRecording = true;
                        else if (lower.Contains("callhist"))
                            _inclCallHist = true;
                        else if (lower.Contains("mails"))
                            _inclVoiceMail = true;
                        else if (lower.Contains("firmware"))
                            _inclFirmware = true;
                        else if (lower.Contains("activesync"))
                            _activeSync = true;
                    }
                    // The flags must be set before this call, because they are exposed to the
                    // controller only through the properties of this object.
                    worker = _controller.BkUpDB(filePath, false);
                    Console.Write("backup zip");
                }
                else if (cmdArgs[0].ToLower().Equals("restore"))
                {
                    filePath = cmdArgs[1];
                    if (!Directory.Exists(Path.GetDirectoryName(filePath)))
                    {
                        Console.Write("Please provide a valid file path");
                        return;
                    }
                    // Restore accepts only the activesync switch; the include flags stay false, so
                    // which parts are restored is left to RestoreArchive.
                    foreach (string option in cmdArgs)
                    {
                        if (option != cmdArgs[0] && option != cmdArgs[1] && option.ToLower().Contains("activesync"))
                            _activeSync = true;
                    }
                    worker = _controller.RestoreArchive(filePath);
                    Console.Write("restore zip");
                }
                else
                {
                    Console.WriteLine("Invalid arguments");
                    return;
                }
            }
            else
            {
                // A single argument containing "?" anywhere, such as "/?", prints the usage text.
                if (cmdArgs.Length == 1 && cmdArgs[0].Contains("?"))
                {
                    string usage =
                        "\r\nBRIVOLIA Backup and Restore utility\r\n" +
                        "Usage: \r\n" +
                        "alviTia.exe [/hidden] [backup|restore] [filename] [options]\r\n" +
                        "examples:\r\n" +
                        "Example: Complete hidden backup with exit\r\n" +
                        "alviTia.exe hidden backup c:\\backup.zip /callrecordings /voicemails /voiceprompts /callhist /firmware /exit\r\n" +
                        "Example 2: backup with exit\r\n" +
                        "alviTia.exe backup c:\\backup.zip /callrecordings /voicemails /voiceprompts /callhist /firmware /exit\r\n" +
                        "Restore example:\r\n" +
                        "alviTia.exe restore c:\\backup.zip\r\n" +
                        "\r\n" +
                        "Options:\r\n" +
                        "/hidden                runs the utility in hidden mode\r\n" +
                        "/callrecordings        backup extension call recordings\r\n" +
                        "/voicemails            backup stored voicemails\r\n" +
                        "/voiceprompts          backup voice prompts and music on hold\r\n" +
                        "/callhist              backup call history tables from database\r\n" +
                        "/firmware              backup stored firmwares\r\n" +
                        "\r\n" +
                        "Switches can only be used when using the backup option only.  During\r\n" +
                        "restore, what is backed up in the backup file is restored, therefore there\r\n" +
                        "is no need to specify any options.";
                    Console.Write(usage);
                    return;
                }
                Console.Write("Invalid arguments");
                return;
            }

            // Join blocks until the controller's worker finishes, so LoadArgs does not return
            // while a backup or restore is still running. A null worker simply skips the wait.
            try
            {
                if (worker != null)
                    worker.Join();
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Error("An error occurred while waiting for the other threads to finish");
                LoggerNet.Log.Exception(ex);
            }
            // Waits a further three seconds after the worker has ended before returning.
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Any nonzero integer gives true. Text that does not parse prints the exception message
        /// and gives false.
        /// </summary>
        bool ParseString(string str)
        {
            try
            {
                return int.Parse(str) != 0;
            }
            catch (Exception ex)
            {
                Console.Write("invalid value" + ex.Message);
            }
            return false;
        }

        public bool InclCallRecording
        {
            get { return _inclCallRecording; }
        }

        public bool InclVoiceMail
        {
            get { return _inclVoiceMail; }
        }

        public bool InclVoicePropts
        {
            get { return _inclVoicePropts; }
        }

        public bool InclCallHist
        {
            get { return _inclCallHist; }
        }

        public bool InclFirmware
        {
            get { return _inclFirmware; }
        }

        public bool ActiveSync
        {
            get { return _activeSync; }
        }

        /// <summary>
        /// Reports to the controller that no graphical interface is attached.
        /// </summary>
        public bool HasInterface
        {
            get { return false; }
        }

        /// <summary>
        /// The list-view and status callbacks each map to a single console line here.
        /// </summary>
        public void AddMessToDbListView(string mess)
        {
            Console.WriteLine(mess);
        }

        public void AddMessToFilesListView(string mess)
        {
            Console.WriteLine(mess);
        }

        public void SetProgressVisible(bool visible, bool nonEnding, string str)
        {
            Console.WriteLine(str);
        }

        /// <summary>
        /// Progress values have no console form and are dropped.
        /// </summary>
        public void SetProgressionValue(int value)
        {
        }

        /// <summary>
        /// Colour, style and font are ignored; only the text is printed.
        /// </summary>
        public void AddFinishMessage(string mess, Color c, FontStyle fs, Font f)
        {
            Console.WriteLine(mess);
        }

        public void SetStatusMessage(string mess)
        {
            Console.WriteLine(mess);
        }

        public void OperationCompleted()
        {
        }

        public void SetFileProgressVisible(bool visible, bool nonEnding, string str)
        {
        }

        public void SetFileProgressValue(int value)
        {
        }

        /// <summary>
        /// This still opens a Windows message box, so the call blocks until the user closes it,
        /// even in console mode.
        /// </summary>
        public void ShowMessageBox(string mess, MessageBoxIcon iconType)
        {
            MessageBox.Show(mess, "BRIVOLIA Backup&Restore", MessageBoxButtons.OK, iconType);
        }
    }
}
