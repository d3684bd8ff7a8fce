/*
 * Backs up the phone system configuration and data folders into one zip archive and restores them,
 * reporting progress through the window object. A backup thread opens the shared FolderZipper
 * archive and lets AddFilesToZip add folders on a second thread while it writes the database XML
 * to a temp file. It then joins that thread, adds the XML at the archive root and closes the
 * archive. A restore extracts that root XML to read its version and stops services. It then
 * extracts the other entries on a second thread while loading the XML, joins, runs
 * version-dependent conversions and restarts services. The version fields, the template store name
 * and the call history path are shared across both threads.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.Drawing;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;
using System.Xml;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// Controls the backup and the restore of the phone system database and files
    /// </summary>
    public class BkUpRController
    {
        #region Private fields

        /// <summary>
        /// Store the interface object. So the class can refresh the controls inside the window when it is minimized
        /// </summary>
        private BkRInterface _form;

        /// <summary>
        /// The thread wich will take care of the backup and restore Db
        /// </summary>
        private Thread _brDbThread;

        /// <summary>
        /// The thread which will take care of back and restore files
        /// </summary>
        private Thread _brFilesThread;

        /// <summary>
        /// Tell us if the backup file is of an old version
        /// </summary>
        private bool _isOldVersion;

        /// <summary>
        /// A flag which tell us if we encountered some db errors or no
        /// </summary>
        private bool _dbError;

        /// <summary>
        /// Indicates whether the call history will be restored or not
        /// </summary>
        private bool _restoreCallHist;

        /// <summary>
        /// The version of tine BRIVOLIA restore version
        /// </summary>
        private ushort _bigVersNumer;

        /// <summary>
        /// The current version in long format
        /// </summary>
        private long _longVers = -1;

        /// <summary>
        /// Stores the file succ restoring flag
        /// </summary>
        private bool _restoreFilesSucced = true;

        /// <summary>
        /// Stores the backup files succed flag
        /// </summary>
        private bool _backupFilesSucced = true;

        /// <summary>
        /// Stores the application path without the bin folder path. 
        /// BaseDirectory property gives the Bin directory
        /// </summary>
        public string _appPath;

        /// <summary>
        /// Ini file path
        /// </summary>
        public string _iniPath = string.Empty;

        /// <summary>
        /// The app dataDirectory
        /// </summary>
        public string _appDataPath;

        /// <summary>
        /// The path of the log files
        /// </summary>
        private string _logPath = @"Data\Logs";

        /// <summary>
        /// The path of the license files
        /// </summary>
        private string _licPath = @"Bin\license\BRIVOLIALicense.bin";

        /// <summary>
        /// The path of the call history
        /// </summary>
        private string _callHistPath;

        /// <summary>
        /// The restored system prompt files
        /// </summary>
        private List<string> _sysPrompts;

        /// <summary>
        /// Temporary folder name for restored template files
        /// </summary>
        private string _templTempDirName;
        #endregion

        #region Private static fields

        /// <summary>
        /// Version where we initialize the system with tournial prompt set
        /// </summary>
        private static int VersionTemplChanges = 808994200;

        /// <summary>
        /// Group rights changed from the first int to a longer int
        /// </summary>
        private static int VersionRightChanges = 809702500;

        /// <summary>
        /// The version where the gateways were added a name parameter
        /// </summary>
        private static int VersionGatewayNameUpdate = 9013170;

        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// The constructor for the backup controller clas
        /// </summary>
        /// <param name="frm">The backup interface object</param>
        public BkUpRController(BkRInterface frm)
        {
            // Sets up state that later calls depend on. It appends the tenant name to the
            // configuration and database service names, so Set3cxServicesState can tell the
            // tenant's copies of those two services apart. It configures the logger from its ini
            // file with fallbacks. It passes the configuration server port and credentials from
            // the phone system ini to the configuration library before Connected first touches
            // PhoneSystem.Root.
            try
            {
                _form = frm;

                _sysPrompts = null;
                _iniPath = string.Empty;
                _restoreCallHist = false;
                // _appDataPath is the root under which data folders, templates, the license file
                // and the Bin ini files are resolved during both backup and restore.
                _appDataPath = GenericUtilsNet.GlobalProperties.AppDataPath;

                // With a tenant name T1, a service name S becomes ST1. The service loop in
                // Set3cxServicesState compares against these suffixed names and also filters
                // services with EndsWith on the tenant name.
                if (!string.IsNullOrEmpty(GenericUtilsNet.GlobalProperties.TenantName))
                {
                    Utilities.ConfSrvName = string.Format("{0}{1}", Utilities.ConfSrvName, GenericUtilsNet.GlobalProperties.TenantName);
                    Utilities.DBSrvName = string.Format("{0}{1}", Utilities.DBSrvName, GenericUtilsNet.GlobalProperties.TenantName);
                }

                // Fixes number and date formatting on the calling thread. Each worker thread
                // created below is given the same culture explicitly, because it does not inherit
                // it here.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                // Read ini file to override default logging configuration
                string logLevel, logPath, logMaxSize;
                // Logger settings come from the BackupRestore section of the logger ini under
                // Utilities.AppPath. The phone system ini further down is read from
                // GlobalProperties.AppPath instead.
                string iniPath = Path.Combine(Utilities.AppPath, @"Bin\BRIVOLIALogger.ini");
                logLevel = Inifiles.GetKeyValue(@"BackupRestore\Logger\Outputs\LogFile", "Level", iniPath);
                // Only the file name of the configured log path is kept, and it is re-rooted under
                // Data\Logs below, so any folder given in the ini is dropped.
                logPath = Path.GetFileName(Inifiles.GetKeyValue(@"BackupRestore\Logger\Outputs\LogFile", "File", iniPath));
                logMaxSize = Inifiles.GetKeyValue(@"BackupRestore\Logger\Outputs\LogFile", "MaxFileSizeKB", iniPath);

                // Each missing or empty ini value falls back to a default: the log file name, the
                // severity level, and the maximum size, which the key name gives in KB.
                if (logPath == null || logPath == string.Empty)
                    logPath = "alviTiaAndRestore.log";

                if (logLevel == null || logLevel == string.Empty)
                    logLevel = "65535";

                if (logMaxSize == null || logMaxSize == string.Empty)
                    logMaxSize = "2048";//2Mb for file log

                // With no ini values the log ends up at Utilities.AppPath combined with Data\Logs
                // and the default file name. Init then receives the full path, and the level and
                // size are applied afterwards.
                logPath = Path.Combine(Utilities.AppPath, Path.Combine(_logPath, logPath));
                LoggerNet.Log.Init(logPath, LoggerNet.Log.Severity.SEV_ALL, 65535);
                // Empty values were replaced by defaults above, so StringToInt only changes the
                // outcome for text that does not parse. Such text reaches the logger as 0.
                LoggerNet.Log.SetSeverityLevel(LoggerNet.Log.Severity.SEV_ALL, StringToInt(logLevel));
                LoggerNet.Log.mMaxSize = StringToInt(logMaxSize);

                TCX.Configuration.PhoneSystem.ApplicationName = "alviTia";

                _appPath = GenericUtilsNet.GlobalProperties.AppPath;
                string phSysIniPath = Path.Combine(_appPath, @"Bin\BRIVOLIAPhoneSystem.ini");
                // The port is applied only when the key has text. Text that does not parse leaves
                // val at 0, and 0 is then assigned to CfgServerPort.
                string propVal = Inifiles.GetKeyValue("ConfService", "ConfPort", phSysIniPath);
                int val = 0;
                if (!string.IsNullOrEmpty(propVal))
                {
                    int.TryParse(propVal.Trim(), out val);
                    TCX.Configuration.PhoneSystem.CfgServerPort = val;
                }

                // User and password are overridden only when the ini holds a value. Otherwise the
                // configuration library keeps whatever it already has.
                propVal = Inifiles.GetKeyValue("ConfService", "confUser", phSysIniPath);
                if (!string.IsNullOrEmpty(propVal))
                    TCX.Configuration.PhoneSystem.CfgServerUser = propVal;
                propVal = Inifiles.GetKeyValue("ConfService", "confPass", phSysIniPath);
                if (!string.IsNullOrEmpty(propVal))
                    TCX.Configuration.PhoneSystem.CfgServerPassword = propVal;
            }
            catch (Exception Ex)
            {
                // Rethrowing makes any setup failure abort construction, so the window never
                // receives a controller whose logger or connection settings were only partly
                // applied.
                throw Ex;
            }
        }

        ~BkUpRController()
        {
            // When the controller is finalized, any worker thread still running is aborted. Any
            // exception from the checks or from Abort is swallowed so that nothing escapes the
            // finalizer.
            try
            {
                if (_brFilesThread != null && _brFilesThread.IsAlive)
                    _brFilesThread.Abort();
                if (_brDbThread != null && _brDbThread.IsAlive)
                    _brDbThread.Abort();
            }
            catch
            { }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// This method checks if an operation is in progress like backup or restore
        /// </summary>
        /// <returns></returns>
        public bool OperationInProgres()
        {
            // Only the database thread is checked. Once BackUpData or RestoreArchive has started
            // the files thread, it joins that thread before returning, so the database thread
            // outlives it.
            if (_brDbThread != null && _brDbThread.IsAlive)
                return true;
            return false;
        }

        /// <summary>
        /// This method starts the Db backup process
        /// </summary>
        /// <param name="srcPath">The target path of the backup</param>
        public Thread BkUpDB(string srcPath, bool isBackupLog)
        {
            // Returns null when the configuration server is not reachable, after reporting the
            // refusal and signalling completion. Otherwise it returns the started background
            // thread so the caller can track or join it.
            Log.Info("Begin backup DB");
            if (!Connected())
            {
                _form.AddMessToFilesListView("The connection to the database was refused.");
                _form.OperationCompleted();
                return null;
            }
            _brDbThread = new Thread(new ParameterizedThreadStart(BackUpThread));
            _brDbThread.CurrentCulture = new CultureInfo("en-US");

            // The thread argument is an ArrayList with the archive path at index 0 and the
            // log-only flag at index 1. BackUpData reads it by those positions and passes index 1
            // on to AddFilesToZip.
            ArrayList args = new ArrayList();

            args.Add(srcPath);
            args.Add(isBackupLog);
            // As a background thread it does not keep the process alive if the application exits
            // while a backup is still running.
            _brDbThread.IsBackground = true;
            _brDbThread.Start(args);
            // This marks only the launch of the thread. The backup itself continues on the new
            // thread after this method has returned.
            Log.Info("End backup DB");
            return _brDbThread;
        }
        #endregion

        #region Private methods and functions

        /// <summary>
        /// The starting point of the Backing Db and files
        /// </summary>
        /// <param name="arg">contains the Db source path</param>
        private void BackUpThread(object arg)
        {
            // Any exception escaping BackUpData becomes a red, bold finish message, and both
            // progress bars are hidden. OperationCompleted is called afterwards whether or not the
            // backup threw.
            try
            {
                BackUpData(arg);
            }
            catch (Exception Ex)
            {
                _form.AddFinishMessage("\r\nThe following critical error appeared while backing up the data: " + Ex.Message, Color.Red, FontStyle.Bold);
                Log.Error("A critical error appeared while backing up");
                Log.Exception(Ex);
                _form.SetProgressVisible(false, true, "");
                _form.SetFileProgressVisible(false, true, "");
            }
            _form.OperationCompleted();
        }

        /// <summary>
        /// Works in four stages: open the archive, start AddFilesToZip on its own thread, write the
        /// database XML into a temp file on this thread, then join, add the XML and close the
        /// archive. The final message combines the database result (succed) with
        /// _backupFilesSucced, which the files thread and the XML entry step can both clear.
        /// </summary>
        private void BackUpData(object arg)
        {
            Log.Info("Begin backup thread");
            ArrayList args = arg as ArrayList;
            // Reset at the start so that a failure from an earlier backup does not carry into this
            // one. The files thread started below is the main writer of this flag.
            _backupFilesSucced = true;
            _form.AddMessToFilesListView("Saving Files...");
            try
            {
                // The archive is a shared static target. Every later AddEntry, from this thread
                // and from AddFilesToZip, writes into the archive opened here until CloseArchive.
                // An invalid target path fails here, before the files thread exists, so nothing
                // needs to be stopped.
                FolderZipper.ZipUtility.OpenArchive(args[0].ToString(), "");
            }
            catch (Exception Ex)
            {
                Log.Error("An error occured when opening the archive for backup");
                Log.Exception(Ex);
                _form.AddMessToDbListView("Database backup failed because the provided path is invalid");
                _form.AddMessToFilesListView("Files backup failed because the provided path is invalid");
                _form.AddFinishMessage("Error: " + Ex.Message);
                _form.AddFinishMessage("Backup failed");

                _form.OperationCompleted();
                return;
            }

            // Folder entries are zipped at the same time as the database export below. The
            // log-only flag from args[1] is passed as the thread argument.
            _brFilesThread = new Thread(new ParameterizedThreadStart(AddFilesToZip));
            _brFilesThread.CurrentCulture = new CultureInfo("en-US");
            _brFilesThread.IsBackground = true;
            _brFilesThread.Start(args[1]);

            Random rand = new Random();
            // The random number keeps the temp name unique, for example 123456Db.xml. The same
            // file name later becomes the archive's root entry. The restore side finds it as a
            // root name containing .xml after its first character.
            string path = Path.GetTempPath() + rand.Next() + "Db.xml";
            bool succed = true;

            try
            {
                _form.AddMessToDbListView("Saving Database...");
                _form.SetProgressVisible(true, true, "Saving Data...");

                FileStream fOut = null;
                try
                {
                    fOut = new FileStream(path, FileMode.Create);
                    // The XML writer wraps the temp file stream, and ObjectModelToXml writes the
                    // configuration through it. Save returns a flag; false is reported after the
                    // archive work instead of stopping the backup.
                    using (XmlTextWriter writer = new XmlTextWriter(fOut, Encoding.UTF8))
                    {
                        writer.Formatting = Formatting.Indented;
                        writer.Indentation = 4;
                        ObjectModelToXml bkUpDb = new ObjectModelToXml(writer, _form, _appDataPath, _form.InclVoicePropts);
                        succed = bkUpDb.Save((bool)args[1]);
                        XmlDocument doc = new XmlDocument();
                    }
                }
                catch (Exception Ex)
                {
                    throw Ex;
                }
                finally
                {
                    // Closing the stream in finally releases the temp file, so it can be read back
                    // when it is added to the archive after the files thread finishes.
                    fOut.Close();
                }
                _form.SetProgressVisible(false, true, "Saving Data...");
                _form.AddMessToDbListView("Updating Phone Devices");
                _form.SetFileProgressVisible(true, true, "Updating");
                _form.SetFileProgressVisible(false, true, " ");
            }
            catch (Exception Ex)
            {
                // An exception from the export stops the whole backup. The files thread is aborted
                // and joined so it no longer writes into the archive, and only then is the archive
                // closed.
                _brFilesThread.Abort();
                _brFilesThread.Join();
                FolderZipper.ZipUtility.CloseArchive();
                _form.AddMessToDbListView("Database backup failed");
                _form.AddMessToFilesListView("Files backup was aborted");
                _form.AddFinishMessage("Backup database failed");

                _form.OperationCompleted();
                Log.Error("An error occurred while backing up the database");
                Log.Exception(Ex);
                return;
            }

            // A false result from Save is not an exception. The archive is still completed with
            // what was written, and the user is told to contact support and keep the system
            // installed.
            if (succed)
                _form.AddMessToDbListView("Backup database finished...");
            else
            {
                _form.AddMessToDbListView("Backup database failed.");
                _form.AddFinishMessage("PLEASE contact support and do not uninstall the system for now.\r\n ", Color.Empty, FontStyle.Bold);
            }

            // Waits for AddFilesToZip, so the database entry is added and the archive closed only
            // after all folder entries have been written.
            _brFilesThread.Join();

            // Runs after the files thread has finished and before the database XML is added and
            // the archive closed.
            Utilities.UpdateBlfFilesOnBackup();
            try
            {
                // The database XML is stored under its bare file name at the archive root. Folder
                // entries, by contrast, carry a folder prefix such as recordings\.
                FolderZipper.ZipUtility.AddEntry(Path.GetFileName(path), path);
            }
            catch (Exception Ex)
            {
                _backupFilesSucced = false;
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("An error occurred while saving the database file");
                Log.Exception(Ex);
            }
            try
            {
                // A failure to close is reported and logged, but neither result flag is changed at
                // this point.
                FolderZipper.ZipUtility.CloseArchive();
            }
            catch (Exception Ex)
            {
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("An error occurred while closing the archive");
                Log.Exception(Ex);
            }

            // Files and database both ok gives the success message. Files ok but Save false gives
            // the bold failure notice. Any file failure gives the files failure message whatever
            // the database result was.
            if (_backupFilesSucced)
            {
                _form.AddMessToFilesListView("Backup files finished...");
                if (succed)
                    _form.AddFinishMessage("Operation Successful. Data has been successfully backup");
                else
                {
                    _form.AddFinishMessage("ATTENTION: BACKUP FAILED. Please check the following link for more information\r\n", Color.Empty, FontStyle.Bold);
                    _form.AddFinishMessage("http://wiki.example/documentation/troubleshooting/backup-restore");
                }
            }
            else
            {
                _form.AddMessToFilesListView("Some of the files couldn't be backup...");
                _form.AddFinishMessage("Backup failed because some of the files couldn't be backup");
            }
            Log.Info("End backup thread");
        }

        /// <summary>
        /// This method begins the process of restoration for the Db and the files
        /// </summary>
        /// <param name="zipPath">The full path of the backup archive</param>
        public Thread RestoreArchive(string zipPath)
        {
            // Checks that the archive exists and the configuration server is reachable; if not, it
            // signals completion and returns null. Otherwise it starts RestoreArchiveTh on a
            // background thread, keeps it in _brDbThread so OperationInProgres sees it, and
            // returns it.
            Log.Info("Begin restore archive");

            if (!File.Exists(zipPath))//Check if the archive exists
            {
                _form.SetStatusMessage("The source file doesn't exist. PLease select another one");
                _form.OperationCompleted();
                return null;
            }
            if (!Connected())
            {
                _form.AddMessToFilesListView("The connection to the database was refused.");
                _form.OperationCompleted();
                return null;
            }

            _brDbThread = new Thread(new ParameterizedThreadStart(RestoreArchiveTh));
            _brDbThread.CurrentCulture = new CultureInfo("en-US");
            _brDbThread.IsBackground = true;
            _brDbThread.Start(zipPath);
            Log.Info("End restore archive");
            return _brDbThread;
        }
        /// <summary>
        /// This method extracts all files and restores the Db and the other files from the given archive
        /// </summary>
        /// <param name="args">The path of the archive</param>
        public void RestoreArchiveTh(object args)
        {
            // Works like BackUpThread for restores: unexpected exceptions become a red finish
            // message with the progress bars hidden, and OperationCompleted is called in both
            // cases.
            try
            {
                RestoreArchive(args);
            }
            catch (Exception Ex)
            {
                _form.AddFinishMessage("\r\nThe following critical error appeared while restoring: " + Ex.Message, Color.Red, FontStyle.Bold);
                Log.Error("A critical error appeared while restoring");
                Log.Exception(Ex);
                _form.SetProgressVisible(false, true, "");
                _form.SetFileProgressVisible(false, true, "");
            }
            _form.OperationCompleted();
        }
        /// <summary>
        /// Runs the restore in order: extract the database XML and validate it, read its version,
        /// stop services, and restore files on a second thread while the XML is loaded. After the
        /// join come version-dependent conversions and the service restart. The version fields must
        /// be set before RestoreFiles starts, because that thread reads them to place ini files,
        /// prompts and templates.
        /// </summary>
        public void RestoreArchive(object args)
        {
            Log.Info("Begin restore archive thread");

            //File extraction and db creation
            ZipInputStream s = new ZipInputStream(File.OpenRead(((string)args)));
            // Reset before the files thread can clear it, so a failure from a previous restore on
            // this controller does not leak into this one.
            _restoreFilesSucced = true;
            ZipEntry theEntry;
            string dbFilePath = string.Empty;
            // init ends true only when the archive has no entry whose name starts with ivrprompts.
            // The scan keeps going after a root XML while init is true, and stops at a root XML
            // only after an ivrprompts entry has cleared it. Both XML converters receive the flag.
            bool init = true;
            try
            {
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // A database entry is a root name, with no slash of either kind, that contains
                    // .xml after its first character, for example 123456Db.xml. Entries such as
                    // Templates\a.xml fail the separator test. If several root XML entries are
                    // met, a later one replaces dbFilePath.
                    if (!theEntry.Name.Contains(@"\") && !theEntry.Name.Contains(@"/") && theEntry.Name.IndexOf(".xml") > 0)
                    {
                        Random rand = new Random();
                        // A random number in front of the entry name gives each extracted copy its
                        // own temp file name.
                        dbFilePath = Path.Combine(Path.GetTempPath(), rand.Next() + theEntry.Name);
                        WriteFile(ref s, dbFilePath);
                        if (init)
                            continue;
                        else
                            break;
                    }
                    else if (init)
                    {
                        if (theEntry.Name.StartsWith("ivrprompts"))
                            init = false;
                    }
                }
                s.Close();
            }
            catch (Exception Ex)
            {
                _form.AddMessToDbListView("Restore dB aborted...");
                _form.AddMessToFilesListView("Restore file aborted...");
                _form.AddFinishMessage("Restore failed...");
                _form.AddFinishMessage("Error: " + Ex.Message);
                s.Close();

                _form.OperationCompleted();
                Log.Error("Restore database failed");
                Log.Exception(Ex);
                return;
            }
            // A missing XML, or one without a version element, rejects the archive before any
            // service is stopped or file replaced. This return does not signal completion itself;
            // RestoreArchiveTh does that once it returns.
            if (dbFilePath == string.Empty || IsInvalidBackup(dbFilePath))
            {
                _form.ShowMessageBox("This is an unsupported Backup. Please contact support.", System.Windows.Forms.MessageBoxIcon.Exclamation);
                _form.AddFinishMessage("This is an unsupported Backup. Please contact support.", Color.Empty, FontStyle.Bold);
                return;
            }

            // An old-format file leaves _bigVersNumer and _longVers as they are, which on a new
            // controller means 0 and -1. That sends it to the version 6 converter and into every
            // below-7 branch. Otherwise GetVersion sets both fields.
            _isOldVersion = IsOldVersion(dbFilePath);
            if (!_isOldVersion)
                _bigVersNumer = GetVersion(dbFilePath);
            _form.AddMessToDbListView("Stopping brivolia services. Please Wait...");
            _form.SetFileProgressVisible(true, true, "Stopping services");
            // Services are stopped before any file or database object is replaced. They are
            // started again near the end of this method, after all conversions.
            Set3cxServicesState(false);
            _form.SetFileProgressVisible(false, true, " ");

            _form.AddMessToDbListView("Restoring database...");
            _form.AddMessToFilesListView("Restoring Files...");
            _dbError = false;
            // Phone device files are cleared before extraction starts. RestorePhDevFiles recreates
            // them after the files thread has been joined.
            Utilities.DeletePhDevFiles();

            // RestoreFiles receives the same archive path and opens its own stream, since the scan
            // stream above is already closed. It extracts the other entries while this thread
            // loads the database.
            _brFilesThread = new Thread(new ParameterizedThreadStart(RestoreFiles));
            _brFilesThread.CurrentCulture = new CultureInfo("en-US");
            _brFilesThread.IsBackground = true;
            _brFilesThread.Start(args);

            #region "Restore Do when finished"

            // The license file under _appDataPath is deleted unless the window's ActiveSync flag
            // is set. A failure to delete it is ignored.
            string path = Path.Combine(_appDataPath, _licPath);
            if (!_form.ActiveSync && File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                { }
            }

            // For backups below version 9, an existing not-converted-rules file is removed first.
            // The later CheckAndDisplayNotConvRules call then cannot report a file left over from
            // before this restore.
            if (_bigVersNumer < 9)
            {
                path = Path.Combine(Utilities.AppPath, @"Data\Logs\NotConvFwRules.txt");
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception)
                    { }
                }
            }

            // The converters may hand back a parameter through this ref argument. It is saved only
            // after the files thread has been joined, and only when its Value names an existing
            // file.
            TCX.Configuration.Parameter fileNameParm = null;
            try
            {
                if (dbFilePath != string.Empty)
                {
                    _form.SetProgressVisible(true, true, "Restoring Database");
                    // Old-format files and versions below 7 go through Xml6ToObjectModel. Newer
                    // ones go through XmlToObjectModel, which also receives the long version; its
                    // LoadDbFile result is kept as the database error flag.
                    if (_isOldVersion || _bigVersNumer < 7)
                    {
                        Xml6ToObjectModel xmilToObjMdl = new Xml6ToObjectModel(dbFilePath, _form, init, _appDataPath);
                        xmilToObjMdl.Save(ref fileNameParm);
                    }
                    else
                    {
                        XmlToObjectModel xmilToObjMdl;
                        xmilToObjMdl = new XmlToObjectModel(_form, _longVers, _bigVersNumer, _appDataPath, init);
                        _dbError = xmilToObjMdl.LoadDbFile(dbFilePath, ref fileNameParm);
                    }
                    _form.SetProgressVisible(false, true, "Restoring Database");
                }
                else
                {
                    _form.AddMessToDbListView("Corrupted archive. Please select another one");
                    _form.AddMessToFilesListView("Corrupted archive. Please select another one");
                    _dbError = true;
                }
            }
            catch (Exception Ex)
            {
                // A converter exception marks the database as failed, but the restore continues
                // with the files join, the conversions and the service restart.
                _form.AddFinishMessage("Error: " + Ex.Message);
                _dbError = true;
                Log.Error("An Error occurred while restoring the xml database file");
                Log.Exception(Ex);
            }
            // Everything below reads state that the files thread produced: _restoreCallHist,
            // _callHistPath, _templTempDirName, _sysPrompts, _iniPath and _restoreFilesSucced. It
            // must therefore come after this Join.
            _brFilesThread.Join();

            RestorePhDevFiles();

            // The existence check runs after extraction, so a file restored from the archive
            // satisfies it. A failure while saving the parameter is ignored.
            if (fileNameParm != null && File.Exists(fileNameParm.Value))
            {
                try
                {
                    fileNameParm.Save();
                }
                catch
                { }
            }

            if (_restoreCallHist)//Block added because there is a problem with restoring phone devices at the same time as restoring the call history
                RestoreCallHitory();

            Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict;
            Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValueDict;
            // Backups whose long version is at or below VersionTemplChanges get template
            // corrections. An old-format backup on a new controller keeps _longVers at -1 and so
            // enters this block. The gateway parameter and value maps are loaded once and shared
            // by the provider and gateway checks.
            if (_longVers <= VersionTemplChanges)
            {
                gwPrmDict = null;
                gwPrmValueDict = null;
                CreateGwPrms(TCX.Configuration.PhoneSystem.Root, out gwPrmDict, out gwPrmValueDict);
                CheckVPOutboundParameters(gwPrmDict, gwPrmValueDict);//Check if the voip providers exists in templates
                CheckGatewaysOutBPrms(gwPrmDict, gwPrmValueDict);//Check if the voip providers exists in templates
                CheckPhoneTemplates();
                // More than one prompt set after the database load is taken to mean that sets came
                // from the backup. ConvertOldPrompts then fills gaps in each set from the
                // reference set.
                if (TCX.Configuration.PhoneSystem.Root.GetPromptSets().Length > 1)//This means the prompts sets were restored
                {
                    ConvertOldPrompts();//Copy the new prompts to v7 ones
                    _form.AddFinishMessage("\r\nNOTE: Prompt set information was restored. To avoid errors in the IVR and voicemail sessions, "
                                                            + "the new prompts were added in English. Please consult the "
                                                            + "BRIVOLIA Wiki, Documentation, General section for more information\n");
                }
            }

            // Utilities.IsGreaterOrEqThanRestoredVers decides, from the major and the long
            // version, whether group rights are converted here. It decides the gateway name check
            // below the same way.
            if (Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _longVers, VersionRightChanges))
            {
                ConevertGroupProp();
            }
            // Provisioning files are regenerated from the restored configuration and are not
            // extracted. GetFullDirPath returns empty for every provisioning entry.
            ProvisionExtensions();//with the new 9.9 version we generate the provisioning files for extensions instead of backing up

            // For backups below version 9, the fax gateway parameter is pointed at the first
            // tenant's first fax extension.
            if (_bigVersNumer < 9)//The backup is version 8 so we must create the default fax extension
            {
                CreateV9DefFaxExt();
            }
            if (Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _longVers, VersionGatewayNameUpdate))
            {
                CheckAnUpdateGatewayNames();
            }

            _form.AddMessToDbListView(_dbError ? "Restore Db failed..." : "Database Restore successful");

            // Only for backups below 7 where RestoreFiles saved the old phone system ini to temp.
            // First the collected prompt set XML files are written as prompt sets, then selected
            // ini values become system parameters. _sysPrompts is not null here because
            // RestoreFiles created it under the same version test.
            if (_bigVersNumer < 7 && _iniPath != string.Empty)
            {
                foreach (string dir in _sysPrompts)
                {
                    WritePromptsToDB(dir);
                }
                RestoreParametersFromIni(_iniPath);
            }


            // RestoreParametersFromIni and SaveParameter can also clear _restoreFilesSucced, so
            // they run before this message is chosen.
            if (_restoreFilesSucced)
                _form.AddMessToFilesListView("Configuration file Restored...");
            else
                _form.AddMessToFilesListView("Some of the file couldn't be restored");
            Utilities.UpdateLocalIpsPrms();
            _form.SetFileProgressVisible(true, true, "Starting services");
            CheckAndDisplayNotConvRules();
            #endregion
            // This pairs with the stop before extraction. It restarts the configuration service
            // first, then starts the other matching services and the web host.
            Set3cxServicesState(true);
            _form.SetFileProgressVisible(false, true, " ");

            // Files failed gives the failure message. Files ok with _dbError set gives success
            // plus a pointer to the log files. Both ok gives the full success text.
            if (_restoreFilesSucced)
            {
                _form.AddFinishMessage("Operation Successfull." + (_dbError ?
                "Some database objects could not be created." +
                "Please look over the Db list to see the failed objects. " +
                "For more details please check the following log files: " +
                "alviTiaAndRestore.log" +
                " BRIVOLIAConfService.trace.log" :
                "Data has been successfully applied. " +
                "BRIVOLIA server is restarting"));
            }
            else
            {
                _form.AddFinishMessage("Restore failed because some of the files couldn't be restored");
            }
            Log.Info("End restore archive thread");
        }
        /// <summary>
        /// This method restores the MyPhone Clients Contacts and the Event History
        /// files
        /// </summary>
        private void RestorePhDevFiles()
        {
            _form.AddMessToDbListView("Restoring Phone Device Files. Please Wait...");
            _form.SetProgressVisible(true, true, "Restoring Phone Devices");
            Utilities.RestorePhDevFiles();
            _form.SetProgressVisible(false, true, "");
        }

        /// <summary>
        /// Acts only for backups below version 9, and only when the not-converted-rules file exists
        /// and is not empty. With a window it adds a file link to the finish messages; without one,
        /// Process.Start opens the file with the shell's default handler for its type.
        /// </summary>
        private void CheckAndDisplayNotConvRules()
        {
            //Check ane display the none converted extensions rules
            if (_bigVersNumer < 9)
            {
                try
                {
                    string path = Path.Combine(Utilities.AppPath, @"Data\Logs\NotConvFwRules.txt");
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        if (_form.HasInterface)
                        {
                            _form.AddFinishMessage(string.Format("{0}Some of the extension forwarding rules could not be " +
                             "converted. These rules can be seen by pressing the following link: <file:///{1}>{2}", "\r\n", path, "\r\n"));
                        }
                        else
                        {
                            Process.Start(path);
                        }
                    }
                }
                catch (Exception Ex)
                {
                    Log.Error("An error occurred while displaying the not convertable extnsion forwarding rules");
                    Log.Exception(Ex);
                }
            }
        }

        /// <summary>
        /// This method recreates the provisioning files after a restore
        /// </summary>
        private void ProvisionExtensions()
        {
            // Regenerates provisioning for the first tenant's extensions. Phone templates are
            // indexed by template file name, and the phonebook is generated once. Then each
            // extension has its PROVPATH updated and a provisioning file written to the
            // provisioning folder.
            _form.AddMessToDbListView("Provisioning extensions");
            _form.SetProgressVisible(true, true, "Provisioning extensions");
            try
            {
                Dictionary<string, TCX.Configuration.Templates.PhoneTemplate> fileNameToPTempl = new Dictionary<string, TCX.Configuration.Templates.PhoneTemplate>();
                TCX.Configuration.Templates.PhoneTemplate[] phTemplates = TCX.Configuration.Templates.Template.GetPhoneTemplates(TCX.Configuration.PhoneSystem.Root, _appDataPath);
                foreach (TCX.Configuration.Templates.PhoneTemplate t in phTemplates)
                {
                    // ContainsKey keeps the first template found for a repeated file name, so
                    // later duplicates do not replace it.
                    if (!fileNameToPTempl.ContainsKey(t.TemplateFilename))
                    {
                        fileNameToPTempl[t.TemplateFilename] = t;
                    }
                }
                TCX.Configuration.Templates.PhoneTemplate phoneTemplate;
                string folder = Path.Combine(_appDataPath, @"Data\Http\Interface\provisioning");
                // Only tenant 0 is provisioned. An empty tenant list throws into the outer catch,
                // and then no extension is provisioned.
                TCX.Configuration.Tenant ten = TCX.Configuration.PhoneSystem.Root.GetTenants()[0];
                TCX.Configuration.Extension[] exts = ten.GetExtensions();
                Utilities.GeneratePhonebook(ten);
                foreach (TCX.Configuration.Extension e in exts)
                {
                    phoneTemplate = null;
                    try
                    {
                        WriteProvPath(e);
                        // Only the first phone device decides the template. With no device, or a
                        // template file name that is not among the installed templates, the
                        // fallback writer below is used instead.
                        if (e.PhoneDevices.Length > 0 && fileNameToPTempl.ContainsKey(e.PhoneDevices[0].TemplateFilename))
                        {
                            phoneTemplate = fileNameToPTempl[e.PhoneDevices[0].TemplateFilename];
                        }
                        if (phoneTemplate != null)
                        {
                            TCX.Configuration.Provisioning.ProvisioningWriter.WriteProvisioningFile(folder, e, e.PhoneDevices[0], phoneTemplate);
                        }
                        else
                        {
                            TCX.Configuration.Provisioning.ProvisioningWriter.Provision3CXAssistPhone(folder, e);
                        }
                    }
                    catch (Exception Ex)
                    {
                        // A failure is logged per extension, so one bad extension does not stop
                        // the loop over the rest.
                        Log.Error(string.Format("An error appeared while writing the provisioning file for extension: {0}", e.Number));
                        Log.Exception(Ex);
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error appeared while writing the provisioning files for all extensions");
                Log.Exception(Ex);
            }
            _form.SetProgressVisible(false, true, "");
        }

        /// <summary>
        /// Sets PROVPATH only for extension numbers present in Utilities.ProvDict. An existing
        /// value keeps its folder and gets the mapped file name: dir/old.cfg with map entry new.cfg
        /// becomes dir/new.cfg. Without the property, the bare mapped name is stored. Refresh runs
        /// before reading the property and again after writing it.
        /// </summary>
        private void WriteProvPath(TCX.Configuration.Extension ext)
        {
            //This method is designed for cloud version because in the provisioning file names are inserted site plans. 
            //It is the task of the provisioning cgi files to guess which provisioning file to show
            //This is why this name should be written inside the PROVPATH parameter
            try
            {
                ext.Refresh();
                if (Utilities.ProvDict.ContainsKey(ext.Number))
                {
                    TCX.Configuration.DNProperty d = ext.GetPropertyByName("PROVPATH");
                    if (d != null)
                    {
                        Utilities.CreateOrUpdateProp(ext, "PROVPATH", "The path to provision file for the current extension",
                            string.Format("{0}/{1}", Path.GetDirectoryName(d.Value), Utilities.ProvDict[ext.Number]));
                    }
                    else
                    {
                        Utilities.CreateOrUpdateProp(ext, "PROVPATH", "The path to provision file for the current extension",
                                                     Utilities.ProvDict[ext.Number]);
                    }
                    ext.Refresh();
                }
            }
            catch (Exception Ex)
            {
                Log.Error(string.Format("An error occurred while writing the provisioning file for extension: {0}", ext.Number));
                Log.Exception(Ex);
            }
        }

        /// <summary>
        /// This method creates the v9 fax extensions
        /// </summary>
        private void CreateV9DefFaxExt()
        {
            // Makes sure FAXOVEREMAILGATEWAY exists and holds the number of the first tenant's
            // first fax extension, creating it as a string parameter if needed. It is saved only
            // when the stored value differs. A missing tenant or fax extension throws, and this is
            // only logged.
            try
            {
                TCX.Configuration.PhoneSystem sys = TCX.Configuration.PhoneSystem.Root;
                TCX.Configuration.Parameter faxParm = sys.GetParameterByName("FAXOVEREMAILGATEWAY");
                if (faxParm == null)
                {
                    faxParm = sys.CreateParameter();
                    faxParm.Name = "FAXOVEREMAILGATEWAY";
                    faxParm.Description = "The brivolia fax extension";
                    faxParm.Type = TCX.Configuration.ParameterType.ptPTT_STRING;
                }
                TCX.Configuration.FaxExtension faxExt = sys.GetTenants()[0].GetFaxExtensions()[0];
                if (faxParm.Value != faxExt.Number)
                {
                    faxParm.Value = faxExt.Number;
                    faxParm.Save();
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while writing the default fax extension number");
                Log.Exception(Ex);
            }
        }

        /// <summary>
        /// This method adds files from program directory to the archive
        /// </summary>
        /// <param name="arg">True when only the log files are backed up</param>
        private void AddFilesToZip(object arg)
        {
            // Runs on _brFilesThread while the database is being exported. In log mode it adds ini
            // files, a copy of the log files and the extra logging folder, then returns. Otherwise
            // it adds the user-selected folders, then fixed configuration folders and the ini
            // files. Failures clear _backupFilesSucced, which BackUpData reads after joining this
            // thread.
            Log.Info("Begin add files to zip");
            bool isBackupLog = (bool)arg;
            // Fallback for when no application path was configured. For a base directory
            // C:\App\Bin\, the first GetParent only drops the trailing separator, giving
            // C:\App\Bin, and the second gives C:\App. Without a trailing separator only the
            // second step runs.
            if (_appPath == string.Empty)
            {
                _appPath = System.AppDomain.CurrentDomain.BaseDirectory;

                //Just in case we choose to reatin old system path
                if (_appPath.EndsWith(@"\") || _appPath.EndsWith("/"))
                    _appPath = Directory.GetParent(_appPath).FullName;

                _appPath = Directory.GetParent(_appPath).FullName;
            }
            if (isBackupLog)
            {
                #region BackupLog
                try
                {
                    AddIniFiles();

                    //Append log files
                    _form.AddMessToFilesListView("Copying logs...");
                    // A folder with a random name under temp receives copies of the *.log files.
                    // That copy is what gets zipped under Logs.
                    string dirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    if (Directory.Exists(dirPath))
                        Directory.Delete(dirPath);
                    Directory.CreateDirectory(dirPath);
                    CopyLogDirectory(Path.Combine(_appDataPath, _logPath), dirPath);
                    _form.AddMessToFilesListView("Saving logs...");
                    AddDirToZip("Logs", dirPath);
                }
                catch (Exception Ex)
                {
                    _backupFilesSucced = false;
                    _form.AddMessToFilesListView("Error: " + Ex.Message);
                    Log.Error("An exception occurred while backing up the log files");
                    Log.Exception(Ex);
                }
                #endregion
                //Save extra logging
                _form.AddMessToFilesListView("Saving Extra logging...");
                // Log mode returns here, so none of the data folders below are added to a log
                // backup.
                AddDirToZip("ExtraLogging", ExtraLogging.WriteOtherLogs());
                return;
            }

            // httpprompts leaves out its Sets subfolder because that same folder is stored
            // separately as ivrprompts, which itself leaves out three named sets.
            if (_form.InclVoicePropts)
            {
                _form.AddMessToFilesListView("Saving httpprompts...");
                AddDirToZip("httpprompts", Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), "Sets");
                _form.AddMessToFilesListView("Saving vmailprompts...");
                AddDirToZip("vmailprompts", Path.Combine(_appDataPath, @"Data\Ivr\Voicemail\Data"));

                _form.AddMessToFilesListView("Saving IVR prompts...");
                AddDirToZip("ivrprompts", Path.Combine(_appDataPath, @"Data\Ivr\Prompts\Sets"),
                    "EN_Synth_Carol", "EN_Synth_AT&T_Crystal", "8210986B-9412-497f-AD77-3A554F4A9BDB");
            }
            if (_form.InclVoiceMail)
            {
                _form.AddMessToFilesListView("Saving voicemails...");
                AddDirToZip("voicemails", Path.Combine(_appDataPath, @"Data\Ivr\Voicemail\Extensions"));
            }
            if (_form.InclCallRecording)
            {
                _form.AddMessToFilesListView("Saving recorded calls...");
                AddDirToZip("recordings", Path.Combine(_appDataPath, @"Data\Recordings"));
            }
            //*************************************************************Backup Calls History******************
            if (_form.InclCallHist)// if we need call history
            {
                // The call-log library exports the history to a temp CallHistory.zip, which is
                // stored at the archive root. On restore, any entry whose name contains .zip is
                // treated as this export.
                _form.AddMessToFilesListView("Saving call history...");
                _form.SetFileProgressVisible(true, true, "backup call history...");
                try
                {
                    CallLogsLib.CallLogIface cl = new CallLogsLib.CallLogIface();
                    cl.SetConxString(AppContext.GetConnectionStr());
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                    string callHistZip = Path.Combine(Path.GetTempPath(), "CallHistory.zip");
                    // A stale temp export is deleted first, so the archive cannot pick up an older
                    // file if the export fails to write.
                    if (File.Exists(callHistZip))
                        File.Delete(callHistZip);
                    cl.backup(callHistZip);

                    FolderZipper.ZipUtility.AddEntry(Path.GetFileName(callHistZip), callHistZip);

                    // The connection is checked after the export and the entry have been
                    // attempted. An invalid connection is reported but does not clear
                    // _backupFilesSucced.
                    if (cl.GetConnection().IsValid() == false)
                    {
                        _form.AddMessToFilesListView("Error: Could not backup the call history because the database is not connected");
                        _form.AddMessToFilesListView("Please restart the database server and try again");
                    }
                }
                catch (Exception Ex)
                {
                    _form.AddMessToFilesListView("An error occurred when try to backup the call history");
                    _form.AddMessToFilesListView("Error: " + Ex.Message);
                    Log.Error("An error occurred when try to backup the call history");
                    Log.Exception(Ex);
                }
                _form.SetFileProgressVisible(false, true, "");
            }


            if (_form.InclFirmware)
            {
                _form.AddMessToFilesListView("Saving firmware...");
                AddDirToZip("firmware", Path.Combine(_appDataPath, @"Data\Http\Interface\provisioning\firmware"));
            }

            // The VAD projects, client settings, provisioning, fax configuration, certificates,
            // templates, CDR templates, wallboard and hotel folders are added in every non-log
            // backup, regardless of the user's selections.
            BackupVadFiles();

            _form.AddMessToFilesListView("Saving MyPhone Configuration files...");
            AddDirToZip("MyPhoneClientSettings", Path.Combine(_appDataPath, @"Data\Http\Interface\myPhone\MyPhoneClientSettings"));
            _form.AddMessToFilesListView("Saving recorded calls...");
            // Provisioning is stored without two named subfolders. Firmware is stored only through
            // the firmware option above. The restore side ignores provisioning entries anyway.
            AddDirToZip("provisioning", Path.Combine(_appDataPath, @"Data\Http\Interface\provisioning"), "TcxProvFiles", "firmware");
            _form.AddMessToFilesListView("Saving fax configuration files...");
            AddDirToZip("FaxCfg", Path.Combine(_appDataPath, @"Data\Fax\Cfg"));
            _form.AddMessToFilesListView("Saving Certificates...");
            AddDirToZip("Certificates", Path.Combine(_appDataPath, @"Bin\Cert"));
            _form.AddMessToFilesListView("Saving Templates...");
            AddDirToZip("Templates", Path.Combine(_appDataPath, @"Data\Http\Templates"));
            _form.AddMessToFilesListView("Saving CDR files...");
            AddDirToZip("CDRTemplates", Path.Combine(_appDataPath, @"Data\CDRTemplates"));
            _form.AddMessToFilesListView("Saving Wallboard settings...");
            AddDirToZip("wallboard", Path.Combine(_appDataPath, @"Data\Http\Interface\Wallboard\Config"));

            BackupHotelFiles();

            //Save required ini files
            try
            {
                AddIniFiles();
            }
            catch (Exception Ex)
            {
                _backupFilesSucced = false;
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("An error occurred while adding the ini files");
                Log.Exception(Ex);
            }
            Log.Info("End add files to zip");
        }

        /// <summary>
        /// Adds three ini files from _appDataPath\Bin at the archive root: the tunnel ini always,
        /// and the logger and assistant inis only if they exist. Exceptions are rethrown so the
        /// caller can clear _backupFilesSucced, and the finally block logs the end either way.
        /// </summary>
        private void AddIniFiles()
        {
            try
            {
                Log.Info("Begin add ini files");
                string pth = Path.Combine(_appDataPath, @"Bin\BRIVOLIATunnel.ini");
                _form.AddMessToFilesListView("Saving BRIVOLIATunnel.ini...");
                FolderZipper.ZipUtility.AddEntry("BRIVOLIATunnel.ini", pth);
                pth = Path.Combine(_appDataPath, @"Bin\BRIVOLIALogger.ini");
                if (File.Exists(pth))
                {
                    _form.AddMessToFilesListView("Saving BRIVOLIALogger.ini...");
                    FolderZipper.ZipUtility.AddEntry("BRIVOLIALogger.ini", pth);
                }
                pth = Path.Combine(_appDataPath, @"Bin\brivolia.assistant.config.ini");
                if (File.Exists(pth))
                {
                    _form.AddMessToFilesListView("Saving brivolia.assistant.config.ini...");
                    FolderZipper.ZipUtility.AddEntry("brivolia.assistant.config.ini", pth);
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                Log.Info("End add ini files");
            }
        }

        /// <summary>
        /// Adds the hotel folders only when the hotel application folder exists. Errors here are
        /// logged but do not clear _backupFilesSucced. GetHotelFullPath maps these entries back on
        /// restore.
        /// </summary>
        private void BackupHotelFiles()
        {
            try
            {//Add hotel configuration files
                if (Directory.Exists(Utilities.HotelAppPath))
                {
                    _form.AddMessToFilesListView("Saving hotel Data...");
                    AddDirToZip(@"hoteldata\mediafiles", Path.Combine(Utilities.HotelAppPath, @"data\mediafiles"));//'Backup media files 
                    AddDirToZip(@"hoteldata\wakeupcalls", Path.Combine(Utilities.HotelAppPath, @"data\wakeupcalls"));//'Backup wake up calls
                    AddDirToZip(@"hoteldata\config", Path.Combine(Utilities.HotelAppPath, @"bin"));//back up hotls config parameter files (hotelinfo - profiles -rooms)

                    AddDirToZip(@"hoteldata\wakeupphoneconfiguration", Path.Combine(_appDataPath, @"data\http\interface\ivr\wakeupphoneconfiguration"));//'Backup wake up calls
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while backing up hotel configuration files");
                Log.Exception(Ex);
            }
        }

        /// <summary>
        /// Adds the VAD project directories to the archive
        /// </summary>
        private void BackupVadFiles()
        {
            // Scans the top level of the ivr folder. Folders that IsVadDir accepts are stored
            // under Utilities.VADProjects plus the folder name. The progress message is added
            // once, before the first match.
            DirectoryInfo projectsDi = new DirectoryInfo(Path.Combine(_appDataPath, @"Data\Http\Interface\ivr"));
            bool fisrtTime = true;
            foreach (DirectoryInfo dInfo in projectsDi.GetDirectories())
            {
                if (IsVadDir(dInfo.Name))
                {
                    if (fisrtTime)
                    {
                        _form.AddMessToFilesListView("Saving VAD Projects...");
                        fisrtTime = false;
                    }
                    AddDirToZip(Path.Combine(Utilities.VADProjects, dInfo.Name), dInfo.FullName);
                }
            }
        }

        /// <summary>
        /// Check if the directory has the standard vad naming convention
        /// </summary>
        /// <param name="dirName"></param>
        /// <returns></returns>
        private bool IsVadDir(string dirName)
        {
            // Splits the name at underscores. Two parts pass when the second matches
            // Utilities.NumericRegExp, as Sales_12 would. Three parts pass when the middle one is
            // debug in any case and the third matches, as Sales_Debug_12 would. Any other part
            // count, such as A_B_C_D, is rejected.
            string[] dirDetails = dirName.Split('_');
            if (dirDetails.Length == 2)
            {
                if (Utilities.NumericRegExp.IsMatch(dirDetails[1]))
                    return true;
            }
            else if (dirDetails.Length == 3)
            {
                if (dirDetails[1].ToLower().Equals("debug") && Utilities.NumericRegExp.IsMatch(dirDetails[2]))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// This is a recursive method which is used to save iteratively all the files from a given folder 
        /// </summary>
        /// <param name="zipDirectory">represents the path to the zip folder we want to save</param>
        /// <param name="dirPath">represents the path ot the folder we want to save</param>
        /// <param name="exceptDirs">The directories we want to except from the zip</param>
        private void AddDirToZip(string zipDirectory, string dirPath, params string[] exceptDirs)
        {
            // A missing folder is skipped without any error. The total size is measured first so
            // that progress can be shown as a percentage; the bar appears only above 200000 bytes.
            // curSize starts at 0 and accumulates through the whole recursion.
            Log.Info("Begin add directory to zip");
            if (Directory.Exists(dirPath))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                long totalSize = DirSize(dirInfo);
                if (totalSize > 200000)//if the directory is less than 200K we don't need to show supplimentary info
                    _form.SetFileProgressVisible(true, false, "backup " + zipDirectory);

                long curSize = 0;
                WalkDirectoryTree(zipDirectory, dirInfo, ref curSize, ref totalSize, exceptDirs);
                _form.SetFileProgressVisible(false, false, " ");
            }
            Log.Info("End add directory to zip");
        }

        /// <summary>
        /// This method copy all log files from source to destination. The source and destionation 
        /// passed as arguments must end with "\" delimiter character
        /// </summary>
        /// <param name="Src">Copy of destination</param>
        /// <param name="Dst">String - the path where log files will be stored </param>
        public static void CopyLogDirectory(String Src, String Dst)
        {
            // Copies only *.log entries directly inside Src and overwrites files of the same name;
            // subfolders are not searched. A separator is appended to Dst when missing, because
            // the destination is built by plain concatenation with the file name.
            Log.Info("begin copy log directory");
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                Dst += Path.DirectorySeparatorChar;
            if (!Directory.Exists(Dst))
            {
                Directory.CreateDirectory(Dst);
            }

            foreach (String element in Directory.GetFileSystemEntries(Src, "*.log"))
            {
                if (!Directory.Exists(element))
                {
                    File.Copy(element, Dst + Path.GetFileName(element), true);
                }
            }
            Log.Info("End copy log directory");
        }

        /// <summary>
        /// Get the directory size - recursive
        /// </summary>
        /// <param name="d">directory information</param>
        /// <returns>The total size</returns>
        public static long DirSize(DirectoryInfo d)
        {
            // Adds up file lengths in d and, through recursion, in every subfolder. A folder that
            // cannot be listed throws to the caller.
            Log.Info("Begin calculate directory size");
            long Size = 0;
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirSize(di);
            }
            Log.Info("End calculate directory size");
            return (Size);
        }

        /// <summary>
        /// Use this method to walk through the root folders and files and save them to the given path
        /// </summary>
        /// <param name="root">The actual folder we are walking through</param>
        /// <param name="exceptDirs">The name of the directories we want to ignore</param>
        private void WalkDirectoryTree(string zipDirectory, System.IO.DirectoryInfo root, ref long curSize, ref long totalSize, params string[] exceptDirs)
        {
            // Adds the files of root under zipDirectory, then recurses into subfolders, extending
            // the entry prefix by each folder name. Folders named in exceptDirs are skipped at any
            // depth, using an exact, case-sensitive match. Files whose full path contains
            // Thumbs.db or .svn are skipped, which drops everything inside a .svn folder.
            Log.Info("Begin walk directory tree");
            System.IO.FileInfo[] files = null;
            System.IO.DirectoryInfo[] subDirs = null;

            // If the files cannot be listed for lack of access, the failure is recorded and files
            // stays null. The subfolders of this folder are then skipped as well.
            try
            {
                files = root.GetFiles("*.*");
            }
            catch (UnauthorizedAccessException Ex)
            {
                _backupFilesSucced = false;
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("An error occurred while walking through directory: " + zipDirectory);
                Log.Exception(Ex);
            }
            if (files != null)
            {
                try
                {
                    foreach (System.IO.FileInfo fi in files)
                    {
                        if (!fi.FullName.Contains("Thumbs.db") && !fi.FullName.Contains(".svn"))
                        {
                            try
                            {
                                FolderZipper.ZipUtility.AddEntry(Path.Combine(zipDirectory, fi.Name), fi.FullName);
                                // With totalSize 1000000, after 250000 bytes the bar shows
                                // (250000*100.0)/1000000, which is 25. Updates start only past
                                // 200000 bytes, the same threshold at which AddDirToZip shows the
                                // bar.
                                curSize += fi.Length;
                                if (totalSize != 0 && curSize > 200000)
                                    _form.SetFileProgressValue((int)((curSize * 100.0) / totalSize));
                            }
                            catch (Exception Ex)
                            {
                                _backupFilesSucced = false;
                                _form.AddMessToFilesListView("Error: " + Ex.Message);
                                Log.Error("Ann error occurred while adding the file " + fi.Name + "to the archive");
                                Log.Exception(Ex);
                            }
                        }
                    }
                    subDirs = root.GetDirectories();

                    foreach (System.IO.DirectoryInfo dirInfo in subDirs)
                    {
                        bool toExcept = false;
                        foreach (string str in exceptDirs)
                        {
                            if (str.Equals(dirInfo.Name))
                            {
                                toExcept = true;
                                break;
                            }
                        }
                        if (!toExcept)
                        {
                            // Path.Combine builds entry names with backslashes, for example
                            // recordings\100\a.wav. On restore, GetFullDirPath strips the prefix
                            // plus one backslash, so both sides rely on that separator.
                            WalkDirectoryTree(Path.Combine(zipDirectory, dirInfo.Name), dirInfo, ref curSize, ref totalSize, exceptDirs);
                        }
                    }
                }
                catch (Exception Ex)
                {
                    _backupFilesSucced = false;
                    _form.AddMessToFilesListView("Error: " + Ex.Message);
                    Log.Exception(Ex);
                }
            }
            Log.Info("End walk directory tree");
        }

        /// <summary>
        /// This method begin the process of restoring the exported file.
        /// </summary>
        /// <param name="args">The path of the archive</param>
        public void RestoreFiles(object args)
        {
            // Runs on _brFilesThread during a restore. It extracts each entry that is neither a
            // root XML nor contains .exe after its first character, to the path GetFullDirPath
            // chooses, and skips entries mapped to an empty path. Failures are recorded in
            // _restoreFilesSucced. Afterwards it decides whether call history is restored through
            // the library or copied as log files.
            Log.Info("Begin restore files");
            string zipPath = (string)args;

            try
            {
                if (_appPath == string.Empty)
                {
                    _appPath = System.AppDomain.CurrentDomain.BaseDirectory;
                    //Just in case we choose to reatin old system path
                    if (_appPath.EndsWith(@"\") || _appPath.EndsWith("/"))
                        _appPath = Directory.GetParent(_appPath).FullName;
                    _appPath = Directory.GetParent(_appPath).FullName;
                }
                // Backups below version 7 need the extracted prompt set XML paths collected for
                // WritePromptsToDB, which RestoreArchive calls after the join.
                if (_bigVersNumer < 7)
                {
                    _sysPrompts = new List<string>();
                }

                _form.SetFileProgressVisible(true, true, "Restoring files ");

                // Leftovers from an earlier restore are removed: the temp call history zip and the
                // temp CallHistoryRestore folder. _callHistPath ends up pointing at the folder,
                // and later switches to the zip if the archive contains one.
                _callHistPath = Path.Combine(Path.GetTempPath(), "CallHistory.zip");
                if (File.Exists(_callHistPath))
                    File.Delete(_callHistPath);
                _callHistPath = Path.Combine(Path.GetTempPath(), "CallHistoryRestore");
                if (Directory.Exists(_callHistPath))
                    Directory.Delete(_callHistPath, true);

            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while determining the application path. Error:");
                Log.Exception(Ex);
            }
            ZipInputStream s = null;
            ZipEntry theEntry;
            List<string> dirList = new List<string>();
            try
            {
                s = new ZipInputStream(File.OpenRead(zipPath));

                string fullDirPath = string.Empty;
                //Extract the db.xml file and the other files from the archive to their initial locations
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Root XML entries were already handled by the database scan and are skipped
                    // here. Any entry inside a folder, or without .xml after its first character,
                    // is considered.
                    if (theEntry.Name.Contains(@"\") || theEntry.Name.Contains("/") || theEntry.Name.IndexOf(".xml") <= 0)
                    {
                        if (theEntry.Name.IndexOf(".exe") <= 0)//Exclude the .exe things because it may cause virus problems
                        {
                            if (!theEntry.IsDirectory)
                            {
                                // For old backups this ini is saved to temp for
                                // RestoreParametersFromIni.
                                if (_bigVersNumer < 7 && theEntry.Name.ToLower().Equals("brivoliaphonesystem.ini"))
                                {
                                    // Below version 7 the phone system ini is extracted to temp
                                    // and its path kept in _iniPath for RestoreParametersFromIni.
                                    // From version 7 on it is skipped by the next branch. The
                                    // tunnel ini is skipped when IsGreaterOrEqThanRestoredVers
                                    // holds for 70396.
                                    fullDirPath = _iniPath = Path.Combine(Path.GetTempPath(), theEntry.Name);
                                }
                                else if ((theEntry.Name.ToLower().Equals("brivoliatunnel.ini") && Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _longVers, 70396))
                                        || theEntry.Name.ToLower().Equals("brivoliaphonesystem.ini"))
                                {
                                    continue;//After the version 9.9 there was some changes done to this file and it will not be restored
                                }
                                else
                                {
                                    // Any other entry whose name contains .zip is taken as the
                                    // call history export. It is extracted to the temp
                                    // CallHistory.zip, and _callHistPath is pointed at it.
                                    if (theEntry.Name.IndexOf(".zip") != -1)
                                    {
                                        _callHistPath = fullDirPath = Path.Combine(Path.GetTempPath(), "CallHistory.zip");
                                    }
                                    else
                                    {
                                        fullDirPath = GetFullDirPath(_appDataPath, theEntry.Name, dirList);
                                        Log.Info(string.Format("Full path obtained: {0}", fullDirPath));
                                    }
                                }
                                // Missing parent folders are created, and a file that occupies the
                                // folder's path is deleted first. If creation fails, the entry is
                                // skipped and the files restore is marked as failed.
                                if (fullDirPath != "" && !Directory.Exists(Path.GetDirectoryName(fullDirPath)))
                                {
                                    //Create missing directories
                                    try
                                    {
                                        if (File.Exists(Path.GetDirectoryName(fullDirPath)))
                                        {
                                            Log.Info(string.Format("Delete existing directory before create: {0}", Path.GetDirectoryName(fullDirPath)));
                                            File.Delete(Path.GetDirectoryName(fullDirPath));
                                        }
                                        Directory.CreateDirectory(Path.GetDirectoryName(fullDirPath));
                                        Log.Info(string.Format("Create directory: {0}", Path.GetDirectoryName(fullDirPath)));
                                    }
                                    catch (Exception Ex)
                                    {
                                        _form.AddMessToFilesListView("Error: " + Ex.Message);
                                        _restoreFilesSucced = false;
                                        Log.Error("An error occurred while creating the following directory: " + fullDirPath);
                                        Log.Exception(Ex);
                                        continue;
                                    }
                                }
                            }
                            //continues here after creating the directories
                            try
                            {
                                // An empty path means GetFullDirPath chose not to restore this
                                // entry. It is skipped without counting as a failure.
                                if (fullDirPath == string.Empty)
                                    continue;
                                Log.Info(string.Format("Start Writing file: {0}", Path.GetDirectoryName(fullDirPath)));
                                WriteFile(ref s, fullDirPath);
                                // Below version 7, extracted ivrprompts XML files are remembered
                                // so WritePromptsToDB can turn them into prompt sets after the
                                // join.
                                if (_bigVersNumer < 7 &&
                                    theEntry.Name.StartsWith("ivrprompts") && theEntry.Name.EndsWith(".xml"))
                                {
                                    _sysPrompts.Add(fullDirPath);//store this file lication for later processing
                                }
                                Log.Info(string.Format("End Writing file Successful: {0}", Path.GetDirectoryName(fullDirPath)));
                            }
                            catch (Exception Ex)
                            {
                                _form.AddMessToFilesListView("Error: " + Ex.Message);
                                _restoreFilesSucced = false;
                                Log.Error("An error occurred while adding the prompt: " + fullDirPath);
                                Log.Exception(Ex);
                            }
                        }
                    }
                }
                s.Close();

                #region "Result Processing"

                // When neither the temp zip nor the temp folder exists there is no call history to
                // handle. The method then returns before the Finished File Restoring message.
                _form.SetFileProgressVisible(false, true, "");
                //We do not restore the log file but check if the call hist file exists on in the temp directory
                if (!File.Exists(_callHistPath) && !Directory.Exists(_callHistPath))
                    return;

                // The library restore is chosen when the call history is a zip, or when the
                // extracted folder holds files and the first one's extension does not contain log.
                // Otherwise the extracted files are copied, overwriting, into
                // Data\Logs\CallHistory. An empty folder takes the copy path and copies nothing.
                if (_callHistPath.IndexOf(".zip") != -1 ||
                    (Directory.Exists(_callHistPath) && Directory.GetFiles(_callHistPath).Length > 0
                    && !Path.GetExtension(Directory.GetFiles(_callHistPath)[0]).Contains("log")))
                {
                    _restoreCallHist = true;
                }
                else
                {//Otherwise we copy the log history and logback files
                    _form.SetFileProgressVisible(true, true, "Restoring call history ");
                    _form.AddMessToFilesListView("Restoring CallHistory. Please Wait...");
                    string folder = Path.Combine(_appDataPath, @"Data\Logs\CallHistory");
                    string[] files = Directory.GetFiles(_callHistPath);
                    foreach (var f in files)
                    {
                        File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
                    }
                    _form.AddMessToFilesListView("Finished CallHistory Restoring.");
                    _form.SetFileProgressVisible(false, true, "");
                } //End CALLHist
                #endregion
            }
            catch (Exception Ex)
            {
                // Any other exception during extraction ends the extraction, closes the stream,
                // hides the file progress and marks the files restore as failed.
                s.Close();
                _form.SetFileProgressVisible(false, true, "");
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                _restoreFilesSucced = false;
                Log.Error("Error:");
                Log.Exception(Ex);
            }
            _form.AddMessToFilesListView("Finished File Restoring");
            Log.Info("End restore files");
        }

        /// <summary>
        /// Restores call history from _callHistPath through the call-log library after clearing its
        /// tables, and resets the flag first. If the connection is invalid after clearing, clearing
        /// is retried once. A second invalid check is reported and sets _dbError, and the restore
        /// is still attempted.
        /// </summary>
        private void RestoreCallHitory()
        {
            try
            {
                Log.Info("Begin restore call history");
                _form.AddMessToDbListView("Restoring Call History. Please Wait...");
                _form.SetProgressVisible(true, true, "Restoring Call History");
                _restoreCallHist = false;
                CallLogsLib.CallLogIface cl = new CallLogsLib.CallLogIface();
                cl.SetConxString(AppContext.GetConnectionStr());
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                cl.ClearTables();
                if (cl.GetConnection().IsValid() == false)
                {
                    cl.ClearTables();
                    if (cl.GetConnection().IsValid() == false)
                    {
                        _form.AddMessToFilesListView("Error: Call history restore had failed. " +
                        "Could not connect to the database");
                        _form.AddMessToFilesListView("Please restart the database server and try again");
                        _dbError = true;
                    }
                }
                cl.restore(_callHistPath);
                _form.AddMessToFilesListView("Finished CallHistory Restoring.");
            }
            catch (Exception Ex)
            {
                _form.SetFileProgressVisible(false, true, "");
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("Error:");
                Log.Exception(Ex);
                _dbError = true;
            }
            finally
            {
                Log.Info("End restore call history");
                _form.SetProgressVisible(false, true, "");
            }
        }

        /// <summary>
        /// Builds or updates a prompt set from an extracted set XML. /set/info must carry more than
        /// four attributes. The set is matched by its name attribute or newly created, and its
        /// fields are copied from the attributes that exist. Each child of /set/prompts becomes a
        /// new prompt, and the set's whole prompt list is replaced before saving.
        /// </summary>
        private void WritePromptsToDB(string path)
        {
            try
            {
                Log.Info("Begin write prompts to DB");
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch any external resource the file refers
                // to.
                doc.XmlResolver = null;
                doc.Load(path);
                TCX.Configuration.PhoneSystem sys = TCX.Configuration.PhoneSystem.Root;
                TCX.Configuration.PromptSet set = null;
                XmlNode node = doc.DocumentElement.SelectSingleNode("/set/info");
                if (node != null && node.Attributes != null && node.Attributes.Count > 4)
                {
                    Dictionary<string, string> attributesDict = new Dictionary<string, string>();
                    foreach (XmlAttribute attrib in node.Attributes)
                    {
                        attributesDict.Add(attrib.Name, attrib.Value);
                    }
                    TCX.Configuration.PromptSet[] promptSets = sys.GetPromptSets();
                    foreach (var p in promptSets)
                    {
                        // The name attribute is read through the indexer, so a file without one
                        // throws and is only reported. The same value is the key for finding an
                        // existing set.
                        if (p.PromptSetName.Equals(attributesDict["name"]))
                        {
                            set = p;
                            break;
                        }
                    }
                    // A set not found by name is created, so restoring the same file twice updates
                    // the set instead of adding a second one.
                    if (set == null)
                        set = sys.CreatePromptSet();
                    if (attributesDict.ContainsKey("language"))
                    {
                        set.LanguageCode = attributesDict["language"].ToLower();
                        set.CultureCode = attributesDict["language"].ToLower();
                    }
                    if (attributesDict.ContainsKey("system"))
                        set.PromptSetType = attributesDict["system"].Equals("1") ?
                            TCX.Configuration.PromptSetType.PS_Sys : TCX.Configuration.PromptSetType.PS_Cust;
                    if (attributesDict.ContainsKey("id"))
                        set.Folder = attributesDict["id"];
                    if (attributesDict.ContainsKey("name"))
                        set.PromptSetName = attributesDict["name"];
                    if (attributesDict.ContainsKey("version"))
                        set.Version = attributesDict["version"];
                    XmlNode subNode = node.SelectSingleNode("langopts");
                    if (subNode != null && subNode.Attributes != null && subNode.Attributes.Count > 0)
                    {
                        set.UseAlternateNumberPronunciation = subNode.Attributes[0].Value.Equals("1");
                    }
                    subNode = node.SelectSingleNode("description");
                    if (subNode != null && subNode.InnerText != null)
                    {
                        set.Description = subNode.InnerText;
                    }
                    node = doc.DocumentElement.SelectSingleNode("/set/prompts");
                    XmlNodeList xNodes = node.ChildNodes;
                    TCX.Configuration.Prompt[] nPrompts = new TCX.Configuration.Prompt[xNodes.Count];
                    for (int i = 0; i < xNodes.Count; i++)
                    {
                        nPrompts[i] = set.CreatePrompt();
                        // id and file are read by name, falling back to the first and second
                        // attributes. A node with fewer than two attributes keeps the new prompt's
                        // default ID and file name.
                        if (xNodes[i].Attributes.Count > 1)
                        {
                            XmlAttribute atr = xNodes[i].Attributes["id"];
                            if (atr != null)
                                nPrompts[i].ID = atr.Value;
                            else
                                nPrompts[i].ID = xNodes[i].Attributes[0].Value;
                            atr = xNodes[i].Attributes["file"];
                            if (atr != null)
                                nPrompts[i].Filename = atr.Value;
                            else
                                nPrompts[i].Filename = xNodes[i].Attributes[1].Value;
                        }
                        if (xNodes[i].InnerText != null)
                        {
                            // Transcriptions longer than 500 characters are cut to their first
                            // 500.
                            if (xNodes[i].InnerText.Length > 500)
                                nPrompts[i].Transcription = xNodes[i].InnerText.Substring(0, 500);
                            else
                                nPrompts[i].Transcription = xNodes[i].InnerText;
                        }
                    }
                    set.Prompts = nPrompts;
                    set.Save();
                     
                }
            }
            catch (Exception Ex)
            {
                _form.AddMessToDbListView("Error: " + Ex.Message);
                Log.Error("Ann error occurred while writing the prompt: " + path);
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End write prompts to DB");
            }
        }

        /// <summary>
        /// This method restores some of the custom parameters from the old backed up ini file to the new Db parameters
        /// </summary>
        /// <param name="iniPath">The path of ini file</param>
        private void RestoreParametersFromIni(string iniPath)
        {
            // Copies selected keys from the old phone system ini into system parameters: dial
            // codes, general settings and network ports. Parameters that do not exist yet are
            // created. The Park and Unpark dial codes also create park extensions in the first
            // tenant. It returns at once when there is no tenant.
            try
            {
                Log.Info("Begin restore parameters from ini");
                TCX.Configuration.PhoneSystem sys = TCX.Configuration.PhoneSystem.Root;
                TCX.Configuration.Tenant[] tenants = sys.GetTenants();
                if (tenants.Length == 0)
                    return;

                TCX.Configuration.Tenant tenant = tenants[0];

                string dialCode = SaveParameter(sys, "DialCodes", "Park", "PARK", iniPath);
                if (dialCode != string.Empty)//If park dial code exists create park extension
                {
                    SaveParkExt(tenant, dialCode);
                }
                dialCode = SaveParameter(sys, "DialCodes", "Unpark", "UNPARK", iniPath);
                if (dialCode != string.Empty)//If unpark dial code exists create park extension
                {
                    SaveParkExt(tenant, dialCode);
                }

                dialCode = SaveParameter(sys, "DialCodes", "SetAway", "SETAWAY", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "Intercom", "INTERCOM", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "Pickup", "PICKUP", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "SetAvailable", "SETAVAILABLE", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "LoggedInQueue", "LOGGEDINQUEUE", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "LoggedOutQueue", "LOGGEDOUTQUEUE", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "VMail", "VMAIL", iniPath);
                dialCode = SaveParameter(sys, "DialCodes", "BillingCode", "BILLINGCODE", iniPath);
                SaveParameter(sys, "General", "CountryCode", "COUNTRYCODE", iniPath);

                try
                {
                    // Only the file name of the old music-on-hold path is kept; it is re-rooted
                    // under Data\Ivr\Prompts, so a path ending in hold.wav becomes that folder
                    // plus hold.wav. The parameter is saved only when that file exists.
                    dialCode = Inifiles.GetKeyValue("General", "MusicOnHoldFile", iniPath);
                    if (dialCode != string.Empty)
                    {
                        dialCode = Path.GetFileName(dialCode);
                        TCX.Configuration.Parameter mohFile = sys.GetParameterByName("MUSICONHOLDFILE");
                        if (mohFile == null)
                        {
                            mohFile = sys.CreateParameter();
                        }
                        mohFile.Name = "MUSICONHOLDFILE";
                        mohFile.Value = Path.Combine(Path.Combine(_appDataPath, @"Data\Ivr\Prompts"), dialCode);
                        if (File.Exists(mohFile.Value))//If the file name is not valid then no problem the old one will be used
                        {
                            mohFile.Save();
                        }
                    }
                }
                catch (Exception Ex)
                {
                    Log.Error("An error occurred while restoring the music on hold file");
                    Log.Exception(Ex);
                }
                SaveParameter(sys, "General", "sipPort", "SIPPORT", iniPath);
                SaveParameter(sys, "General", "allowOutboundSIP", "ALLOWOUTBOUNDSIP", iniPath);
                SaveParameter(sys, "General", "AreaCode", "AREACODE", iniPath);
                SaveParameter(sys, "General", "Prefix", "PREFIX", iniPath);
                SaveParameter(sys, "General", "RemoveCountryCode", "REMOVECOUNTRYCODE", iniPath);
                SaveParameter(sys, "General", "RemoveAreaCode", "REMOVEAREACODE", iniPath);

                SaveParameter(sys, "Network", "FirstExtPort", "FIRSTEXTPORT", iniPath);
                SaveParameter(sys, "Network", "LastLocalPort", "LASTLOCALPORT", iniPath);
                SaveParameter(sys, "Network", "LastExtPort", "LASTEXTPORT", iniPath);
                SaveParameter(sys, "Network", "FirstLocalPort", "FIRSTLOCALPORT", iniPath);
                SaveParameter(sys, "Network", "msAllowNonSequentialPorts", "MSALLOWNONSEQUENTIALPORTS", iniPath);
            }
            catch (Exception Ex)
            {
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                _restoreFilesSucced = false;
                Log.Error("An error occurred while restoring the cutom parameter from ini files");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End restore parameters from ini");
            }
        }

        /// <summary>
        /// Reads sectName/keyName from the ini and, when it is not empty, writes it to parameter
        /// prmName, creating the parameter if missing. Returns the ini value so callers can act on
        /// it, or empty when the read threw. A save failure still returns the value and clears
        /// _restoreFilesSucced.
        /// </summary>
        private string SaveParameter(TCX.Configuration.PhoneSystem ps, string sectName, string keyName, string prmName, string iniPath)
        {
            string keyValue = string.Empty;
            try
            {
                Log.Info("Begin save parameter");
                keyValue = Inifiles.GetKeyValue(sectName, keyName, iniPath);
                if (keyValue != string.Empty)
                {
                    TCX.Configuration.Parameter p = ps.GetParameterByName(prmName);
                    if (p == null)//The parameter does not exist
                    {
                        p = ps.CreateParameter();
                    }
                    p.Name = prmName;
                    p.Value = keyValue;
                    p.Save();
                }
            }
            catch (Exception Ex)
            {
                _form.AddMessToDbListView("Error: " + Ex.Message);
                _restoreFilesSucced = false;
                Log.Error("An error occured while saving the parameter: " + prmName);
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End save parameter");
            }
            return keyValue;
        }

        /// <summary>
        /// Finds the first tenant's park extension with this number or creates one, then sets the
        /// number and saves. A dial code seen twice therefore does not create a duplicate
        /// extension.
        /// </summary>
        private void SaveParkExt(TCX.Configuration.Tenant tenant, string value)
        {
            try
            {
                Log.Info("Begin save park extension");
                TCX.Configuration.ParkExtension[] parks = tenant.GetParkExtensions();
                TCX.Configuration.ParkExtension park = null;
                foreach (var p in parks)
                {
                    if (p.Number.Equals(value))
                    {
                        park = p;
                        break;
                    }
                }
                if (park == null)//The park extension does not exist
                {
                    park = tenant.CreateParkExtension();
                }
                park.Number = value;
                park.Save();
            }
            catch (Exception Ex)
            {
                _form.AddMessToFilesListView("Error: " + Ex.Message);
                Log.Error("An error occurred while saving the park extensions");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End save park extension");
            }
        }

        /// <summary>
        /// This method write an input stream to a file in form of an output stream
        /// </summary>
        /// <param name="s">The input stream containig the file contents</param>
        /// <param name="filePath">The desired location for the extracted file</param>
        private void WriteFile(ref ZipInputStream s, string filePath)
        {
            // Copies the current zip entry's data into filePath in 2048-byte chunks.
            // ZipInputStream.Read returns 0 at the end of the entry, which ends the loop.
            // File.Create overwrites an existing file. The stream is left ready for the caller's
            // next GetNextEntry.
            try
            {
                Log.Info("Begin write file");

                FileStream strm = File.Create(filePath);

                int size = 2048;
                byte[] data = new byte[2048];
                while (true)
                {
                    size = s.Read(data, 0, data.Length);

                    if (size > 0)
                    {
                        strm.Write(data, 0, size);
                    }
                    else
                    {
                        break;
                    }
                }
                strm.Close();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                Log.Info("End write file");
            }
        }

        /// <summary>
        /// The method searches the given dir for the path name
        /// </summary>
        /// <param name="currDir">The current parent path to start searching</param>
        /// <param name="zipPath">The path of the zip entry</param>
        /// <param name="dirList">A list of directories which  we have already visited</param>
        /// <returns>The full path of the entry file</returns>
        private string GetFullDirPath(string currDir, string zipPath, List<string> dirList)
        {
            // Maps an archive entry to its destination by its leading prefix, returning empty for
            // entries that must not be restored. dirList makes each category's progress message
            // appear only once per restore. Prefixes are tested in order, so hoteldata entries,
            // including their ini files, are routed before the generic .ini branch.
            Log.Info("Begin get full directory path");
            if (zipPath.StartsWith("httpprompts"))
            {
                if (!dirList.Contains("httpprompts"))
                {
                    Log.Info("Restoring http prompts");
                    dirList.Add("httpprompts");
                    _form.AddMessToFilesListView("Restoring http prompts...");
                }
                // Most branches strip the prefix plus one backslash and keep the rest under the
                // mapped folder through CombineWithinBase. For example, httpprompts\x\a.wav
                // becomes the Data\Ivr\Prompts folder plus x\a.wav.
                String toRemove = "httpprompts" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Ivr\Prompts"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("vmailprompts"))
            {
                if (!dirList.Contains("vmailprompts"))
                {
                    Log.Info("Restoring voice mails prompts");
                    dirList.Add("vmailprompts");
                    _form.AddMessToFilesListView("Restoring vmail prompts...");
                }
                String toRemove = "vmailprompts" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Ivr\Voicemail\Data"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("ivrprompts"))
            {
                if (!dirList.Contains("ivrprompts"))
                {
                    Log.Info("Restoring ivr pormpts");
                    dirList.Add("ivrprompts");
                    _form.AddMessToFilesListView("Restoring ivr prompts...");
                }
                String toRemove = "ivrprompts" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Ivr\Prompts\Sets"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("voicemails"))
            {
                if (!dirList.Contains("voicemails"))
                {
                    Log.Info("Restoring voice mails");
                    dirList.Add("voicemails");
                    _form.AddMessToFilesListView("Restoring voicemails...");
                }

                String toRemove = "voicemails" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Ivr\Voicemail\Extensions"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("recordings"))
            {
                if (!dirList.Contains("recordings"))
                {
                    Log.Info("Restoring recordings");
                    dirList.Add("recordings");
                    _form.AddMessToFilesListView("Restoring recordings...");
                }
                String toRemove = "recordings" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Recordings"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("provisioning"))
            {
                return string.Empty; //We should always generate new provisioning files 
            }
            else if (zipPath.StartsWith("Certificates"))
            {
                if (!dirList.Contains("Certificates"))
                {
                    Log.Info("Restoring certificates");
                    dirList.Add("Certificates");
                    _form.AddMessToFilesListView("Restoring Certificates...");
                }

                String toRemove = "Certificates" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Bin\Cert"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("firmware"))
            {
                if (!dirList.Contains("firmware"))
                {
                    Log.Info("Restoring firmware");
                    dirList.Add("firmware");
                    _form.AddMessToFilesListView("Restoring firmware...");
                }
                String toRemove = "firmware" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Http\Interface\provisioning\firmware"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("MyPhoneClientSettings"))
            {
                if (!dirList.Contains("MyPhoneClientSettings"))
                {
                    Log.Info("Restoring MyPhone Configuration Settings");
                    dirList.Add("MyPhoneClientSettings");
                    _form.AddMessToFilesListView("Restoring MyPhone configuration settings...");
                }
                String toRemove = "MyPhoneClientSettings" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Http\Interface\myPhone\MyPhoneClientSettings"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("FaxCfg"))
            {
                if (!dirList.Contains("FaxCfg"))
                {
                    Log.Info("Restoring Fax configurtaion");
                    dirList.Add("FaxCfg");
                    _form.AddMessToFilesListView("Restoring fax configuration files...");
                }
                String toRemove = "FaxCfg" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\Fax\Cfg"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("CDRTemplates"))
            {
                if (!dirList.Contains("CDRTemplates"))
                {
                    Log.Info("Restoring cdr templates");
                    dirList.Add("CDRTemplates");
                    _form.AddMessToFilesListView("Restoring CDR files...");
                }
                String toRemove = "CDRTemplates" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\CDRTemplates"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith("PhoneDevice"))
            {
                if (!dirList.Contains("PhoneDevice"))
                {
                    Log.Info("Restoring Phone Devices");
                    dirList.Add("PhoneDevice");
                    _form.AddMessToFilesListView("Restoring phone device files...");
                }
                string toRemove = "PhoneDevice" + @"\";
                return CombineWithinBase(Path.Combine(currDir, @"Data\LocalPhoneDevices"), zipPath.Remove(0, toRemove.Length));
            }
            else if (zipPath.StartsWith(Utilities.VADProjects))
            {
                if (!dirList.Contains(Utilities.VADProjects))
                {
                    Log.Info("Restoring vad projects");
                    dirList.Add(Utilities.VADProjects);
                    _form.AddMessToFilesListView("Restoring VAD Projects...");
                }
                // The length to strip is the VADProjects prefix plus one for the separator that
                // follows it.
                return CombineWithinBase(Path.Combine(currDir, @"Data\Http\Interface\ivr"), zipPath.Remove(0, Utilities.VADProjects.Length + 1));
            }
            else if (zipPath.ToLower().StartsWith("logs"))
            {
                // Entries under the logs folder are not restored.
                return string.Empty;
            }
            else if (zipPath.ToLower().StartsWith("templates"))
            {
                if (zipPath.Contains("OldTemplatesStore_") || (zipPath.Contains("oldstore_")))
                    return string.Empty; //There was a problem earlier with oldstore_ folders
                if (!dirList.Contains("templates"))
                {
                    Log.Info("Restoring templates");
                    dirList.Add("templates");
                    _form.AddMessToFilesListView("Restoring templates...");

                    // For backups where IsGreaterOrEqThanRestoredVers holds for
                    // VersionTemplChanges, the first templates entry deletes earlier
                    // OldTemplatesStore_ folders and creates one named with the current time as
                    // yyyyMMddHHmmss. _templTempDirName then holds that folder relative to
                    // _appDataPath. The phone, gateway and provider template checks read it later.
                    if (Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _longVers, VersionTemplChanges))
                    {
                        //Delete former old stores and preserve the current templates
                        string templPath = Path.Combine(currDir, @"Data\Http\Templates");
                        string[] subDirs = Directory.GetDirectories(templPath);
                        try
                        {
                            foreach (var s in subDirs)
                            {
                                if (Path.GetFileName(s).StartsWith("OldTemplatesStore_"))
                                {
                                    Directory.Delete(s, true);
                                }
                            }
                            _templTempDirName = string.Format("OldTemplatesStore_{0}", DateTime.Now.ToString("yyyyMMddHHmmss"));
                            Directory.CreateDirectory(Path.Combine(templPath, _templTempDirName));
                            _templTempDirName = Path.Combine(@"Data\Http\Templates", _templTempDirName);
                        }
                        catch (Exception Ex)
                        {
                            Log.Error("An error occurred while deleting the old temporary template store");
                            Log.Exception(Ex);
                        }
                    }
                }
                // In that case every template except MailTemplate.txt goes into the new store. The
                // name is lower-cased, each occurrence of templates is removed, and the leading
                // separator is dropped, so Templates\Phones\a.xml becomes phones\a.xml inside the
                // store.
                if (Utilities.IsGreaterOrEqThanRestoredVers(_bigVersNumer, _longVers, VersionTemplChanges)
                    && !zipPath.Contains("MailTemplate.txt") && !string.IsNullOrEmpty(_templTempDirName))
                {//Preserve the other phone templates in a new folder
                    return CombineWithinBase(Path.Combine(currDir, _templTempDirName),
                     zipPath.ToLower().Replace("templates", "").Remove(0, 1));
                }
                // Otherwise the entry keeps its relative path under Data\Http. An existing file is
                // kept unless its name contains VMNTemplate; such files are overwritten.
                string fullPath = CombineWithinBase(Path.Combine(currDir, @"Data\Http"), zipPath);
                /*If we cannot restore than at least preserverd the VMNTemplate.xml and
                 VMNTemplate.wav files because they are exposed to modification*/
                if (File.Exists(fullPath) && !Path.GetFileName(fullPath).Contains("VMNTemplate"))
                    return string.Empty;
                return fullPath;
            }
            else if (zipPath.ToLower().StartsWith("callhistory"))
            {
                if (!dirList.Contains("callhistory"))
                {
                    dirList.Add("callhistory");
                    _form.AddMessToFilesListView("Restoring call history...");
                }
                // The first call history entry creates the temp folder and appends the entry's
                // parent folder name to _callHistPath. For example, CallHistory\data\a.log moves
                // it to CallHistoryRestore\data, and files are then placed there by file name
                // only.
                if (!Directory.Exists(_callHistPath))
                {
                    Directory.CreateDirectory(_callHistPath);
                    _callHistPath = Path.Combine(_callHistPath, Directory.GetParent(zipPath).Name);
                }
                return Path.Combine(_callHistPath, Path.GetFileName(zipPath));
            }
            else if (zipPath.StartsWith("hoteldata"))
            {//We only restore he hotel data in case the directory already exists
                return GetHotelFullPath(zipPath, dirList);
            }
            else if (zipPath.StartsWith("wallboard"))
            {
                if (!dirList.Contains("wallboard"))
                {
                    Log.Info("Restoring Wallboard Data");
                    dirList.Add("wallboard");
                    _form.AddMessToFilesListView("Restoring Wallboard Data...");
                }
                // Wallboard files are flattened to their file names inside the wallboard Config
                // folder.
                return Path.Combine(Path.Combine(_appDataPath, @"Data\Http\Interface\Wallboard\Config"),
                    Path.GetFileName(zipPath));
            }
            else if (zipPath.IndexOf(".ini") >= 0)
            {
                //Restore the ini file
                if (!dirList.Contains(@".bin"))
                {
                    dirList.Add(@".bin");
                    _form.AddMessToFilesListView("Restoring bin directory files...");
                }
                // Root ini files go into Bin. RestoreFiles has already filtered out the tunnel and
                // phone system inis before this point.
                return CombineWithinBase(Path.Combine(currDir, @"Bin"), zipPath);
            }
            // Entries that match no prefix map to empty, and RestoreFiles skips them.
            Log.Info("End get full directory path");
            return string.Empty;
        }

        /// <summary>
        /// Combines the base folder with the relative entry path and returns the full path,
        /// or an empty string when the result does not lie inside the base folder
        /// </summary>
        private static string CombineWithinBase(string baseDir, string relPath)
        {
            // Base ...\Data\Recordings with 100\a.wav gives ...\Data\Recordings\100\a.wav, which
            // is returned. ..\..\Bin\x.ini resolves outside the base and yields empty. The
            // separator appended to the base stops a sibling such as Recordings2 from passing the
            // case-insensitive prefix test. A path that GetFullPath rejects also yields empty.
            try
            {
                string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(baseDir, relPath));
                if (full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    return full;
                Log.Error(string.Format("The archive entry {0} points outside of {1} and was skipped", relPath, baseDir));
            }
            catch (Exception Ex)
            {
                Log.Error(string.Format("The archive entry {0} has an invalid path and was skipped", relPath));
                Log.Exception(Ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns empty when the hotel folder does not exist. Prefixes are compared
        /// case-insensitively, and only the file name is kept, so hoteldata\config\sub\a.xml lands
        /// in the hotel bin folder as a.xml. Wake-up phone configuration goes under
        /// Utilities.AppPath.
        /// </summary>
        private string GetHotelFullPath(string zipPath, List<string> dirList)
        {
            if (!Directory.Exists(Utilities.HotelAppPath))
                return string.Empty;

            if (zipPath.ToLower().StartsWith(@"hoteldata\mediafiles"))
            {
                if (!dirList.Contains(@"hoteldata\mediafiles"))
                {
                    Log.Info("Restoring hotel Data");
                    dirList.Add(@"hoteldata\mediafiles");
                    _form.AddMessToFilesListView("Restoring Hotel Data...");
                }
                return Path.Combine(Path.Combine(Utilities.HotelAppPath, @"data\mediafiles"),
                    Path.GetFileName(zipPath));
            }

            if (zipPath.ToLower().StartsWith(@"hoteldata\wakeupcalls"))
            {
                if (!dirList.Contains(@"hoteldata\wakeupcalls"))
                {
                    Log.Info("Restoring hotel Data");
                    dirList.Add(@"hoteldata\wakeupcalls");
                    _form.AddMessToFilesListView("Restoring Hotel Data...");
                }
                return Path.Combine(Path.Combine(Utilities.HotelAppPath, @"data\wakeupcalls"),
                    Path.GetFileName(zipPath));
            }
            if (zipPath.ToLower().StartsWith(@"hoteldata\config"))
            {
                if (!dirList.Contains(@"hoteldata\config"))
                {
                    Log.Info("Restoring hotel Data");
                    dirList.Add(@"hoteldata\config");
                    _form.AddMessToFilesListView("Restoring Hotel Data...");
                }
                return Path.Combine(Path.Combine(Utilities.HotelAppPath, @"bin"),
                    Path.GetFileName(zipPath));
            }
            if (zipPath.ToLower().StartsWith(@"hoteldata\wakeupphoneconfiguration"))//WAKEUPPHONECONFIGURATION
            {
                if (!dirList.Contains(@"hoteldata\wakeupphoneconfiguration"))
                {
                    Log.Info("Restoring hotel Data");
                    dirList.Add(@"hoteldata\wakeupphoneconfiguration");
                    _form.AddMessToFilesListView("Restoring Hotel Data...");
                }
                return Path.Combine(Path.Combine(Utilities.AppPath, @"data\http\interface\ivr\wakeupphoneconfiguration"),
                    Path.GetFileName(zipPath));
            }
            return string.Empty;
        }

        /// <summary>
        /// This method is used to start or stop file all services. This method not only stops the services
        /// That are havig the brivolia name but also checks their dependents's an stops them and restarts them 
        /// in a convenient order When "Retart is false. APACHE and MYSQl should be stopped first otherwise BRIVOLIA services may not restart
        /// "Confignination service always starts first
        /// </summary>
        /// <param name="start">true when we want to restart services and false when we want to stop them</param>
        private void Set3cxServicesState(bool start)
        {
            // To stop, it stops each matching service after its running or paused dependents,
            // waiting up to span each time, then stops the web host. To start, it restarts the
            // configuration service first, starts matching stopped or paused services without
            // waiting, then starts the web host. Matching means the display name contains the name
            // tested below, excluding the Utilities database and configuration services.
            try
            {
                Log.Info("Begin set brivolia services state");
                if (start)
                {
                    _form.AddMessToFilesListView("Restarting BRIVOLIA Configuration Service. Please Wait...");
                    Utilities.RestartConfSrv();
                    _form.AddMessToFilesListView("Starting brivolia services. Please Wait...");
                }
                else
                {
                    _form.AddMessToFilesListView("Stopping brivolia services. Please Wait...");
                }

                // span is 4 minutes 30 seconds. WaitForStatus throws a timeout if a service has
                // not reached the status by then, and the per-service catch reports it.
                TimeSpan span = new TimeSpan(0, 4, 30);
                ServiceController[] svcs = ServiceController.GetServices();
                bool cassiniIstld = GenericUtilsNet.GlobalFcts.IsCassiniInstl();
                bool isSpecificTenant = !string.IsNullOrEmpty(GenericUtilsNet.GlobalProperties.TenantName);
                foreach (ServiceController sc in svcs)
                {
                    // With a tenant, only services whose name ends with the tenant name are
                    // considered. Without one, every installed service goes through the display
                    // name test.
                    if (!isSpecificTenant || sc.ServiceName.EndsWith(GenericUtilsNet.GlobalProperties.TenantName))
                    {
                        // Services are chosen by "brivolia" in the display name, in any case. The
                        // tenant filter above limits this to the tenant's own services.
                        if (sc.DisplayName.ToLower().Contains("brivolia") && !sc.ServiceName.Equals(Utilities.DBSrvName, StringComparison.OrdinalIgnoreCase)
                            && !sc.ServiceName.Equals(Utilities.ConfSrvName, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                sc.Refresh();
                                if (start)
                                {
                                    if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
                                        sc.Start();
                                }
                                //stop the service
                                else if (sc.CanStop)
                                {
                                    if (sc.Status == ServiceControllerStatus.Running
                                     || sc.Status == ServiceControllerStatus.Paused)
                                    {

                                        // Dependents are stopped first. A failure on a dependent
                                        // is reported under the parent's display name and does not
                                        // stop the parent from being stopped afterwards.
                                        if (sc.DependentServices.Length > 0)
                                        {
                                            foreach (ServiceController dep in sc.DependentServices)
                                            {
                                                try
                                                {
                                                    dep.Refresh();
                                                    if (dep.CanStop)
                                                    {
                                                        if (dep.Status == ServiceControllerStatus.Running
                                                            || dep.Status == ServiceControllerStatus.Paused)
                                                        {
                                                            dep.Stop();
                                                            dep.WaitForStatus(ServiceControllerStatus.Stopped, span);
                                                        }
                                                    }
                                                }
                                                catch (Exception Ex)
                                                {
                                                    _form.AddMessToFilesListView(string.Format("Stopping services {0} failed...", sc.DisplayName));
                                                    Log.Error("An error occurred while stopping the services");
                                                    Log.Exception(Ex);
                                                }
                                            }
                                        }
                                        sc.Stop();
                                        sc.WaitForStatus(ServiceControllerStatus.Stopped, span);
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                if (start)
                                {
                                    _form.AddMessToFilesListView(string.Format("Starting service {0} failed", sc.DisplayName));
                                    Log.Error("An error occurred while starting the services");
                                    Log.Exception(Ex);
                                }
                                else
                                {
                                    _form.AddMessToFilesListView(string.Format("Stopping services {0} failed...", sc.DisplayName));
                                    Log.Error("An error occurred while stopping the services");
                                    Log.Exception(Ex);
                                }
                            }
                        }
                    }
                }

                ServiceController svc;
                try
                {
                    // The web host is handled after the services. If GlobalFcts reports the
                    // standalone host installed, its service is controlled. Otherwise RestartIIS
                    // targets the tenant's application pool and falls back to site 1 when that
                    // pool path does not exist.
                    if (cassiniIstld)
                    {
                        svc = new ServiceController(GenericUtilsNet.GlobalFcts.GetAbyssName());
                        if (start)
                        {
                            if (svc.Status != ServiceControllerStatus.Running && svc.Status != ServiceControllerStatus.StartPending)
                                svc.Start();
                        }
                        else if (svc.CanStop)
                        {
                            svc.Stop();
                            svc.WaitForStatus(ServiceControllerStatus.Stopped, span);
                        }
                    }

                    if (!cassiniIstld && !RestartIIS("IIS://" + Environment.MachineName +
                        "/W3SVC/AppPools/BRIVOLIAApplicationPool" + GenericUtilsNet.GlobalProperties.TenantName, start))
                    {
                        RestartIIS("IIS://" + Environment.MachineName + "/W3SVC/1", start);
                    }
                }
                catch (Exception Ex)
                {
                    Log.Error("An error occurred while restarting the application pool");
                    Log.Exception(Ex);

                }
                if (start)
                    _form.AddMessToFilesListView("Starting services completed. ");
                else
                    _form.AddMessToFilesListView("Stopping services completed. ");
            }
            catch (Exception Ex)
            {
                _form.AddFinishMessage("Error: " + Ex.Message);
                if (start)
                {
                    _form.AddMessToFilesListView("Starting services failed...");
                    Log.Error("An error occurred while starting the services");
                }
                else
                {
                    _form.AddMessToFilesListView("Stopping services failed...");
                    Log.Error("An error occurred while stopping the services");
                }
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End set brivolia services state");
            }
        }
        /// <summary>
        /// Returns false when the directory services path does not exist, and true after invoking
        /// Start or Stop on it. Exceptions are rethrown to Set3cxServicesState, which logs them.
        /// </summary>
        private bool RestartIIS(string path, bool start)
        {
            try
            {
                Log.Info("Begin restart iis");
                if (System.DirectoryServices.DirectoryEntry.Exists(path))
                {
                    System.DirectoryServices.DirectoryEntry iisEntry =
                        new System.DirectoryServices.DirectoryEntry(path);
                    if (start)
                    {
                        iisEntry.Invoke("Start", null);
                    }
                    else
                    {
                        iisEntry.Invoke("Stop", null);
                    }
                    return true;
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                Log.Info("End restart iis");
            }
            return false;
        }

        /// <summary>
        /// Starts each service that is neither running nor start-pending and waits up to span for
        /// it, then does the same, recursively, for its dependents.
        /// </summary>
        private void StartDependetSrv(ServiceController[] srvs, TimeSpan span)
        {
            Log.Info("Begin start dependent services");
            foreach (ServiceController srv in srvs)
            {
                srv.Refresh();
                if (srv.Status != ServiceControllerStatus.Running && srv.Status != ServiceControllerStatus.StartPending)
                {
                    srv.Start();
                    srv.WaitForStatus(ServiceControllerStatus.Running, span);
                }
                if (srv.DependentServices.Length > 0)
                {
                    StartDependetSrv(srv.DependentServices, span);
                }
            }
            Log.Info("End start dependent services");
        }

        /// <summary>
        /// Gets the major version number of the db file
        /// </summary>
        /// <param name="filePath">The path where the db file was extracted</param>
        /// <returns></returns>
        private ushort GetVersion(string filePath)
        {
            // Reads the first version element's text. _longVers is that text without dots, cut to
            // 18 digits so that a digit string fits a long; 9.0.12345 gives 9012345. The return
            // value is the part before the first dot, so 9 here, or 10 for 10.0.1. Without a dot
            // the first two characters are parsed. A missing file, no version element or an error
            // returns 0.
            try
            {
                Log.Info("Begin get version");
                if (!File.Exists(filePath))
                    return 0;

                XmlTextReader reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                string strVers;
                int dotPos;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower().Equals("version"))
                    {
                        reader.Read();
                        if (reader.NodeType == XmlNodeType.Text)
                        {
                            // Characters 0, 2 and 4 are read, so the text needs at least five
                            // characters. Shorter text throws into the outer catch, and the method
                            // returns 0.
                            strVers = reader.Value[0].ToString() + reader.Value[2].ToString() + reader.Value[4].ToString();
                            strVers = reader.Value.Replace(".", "");
                            // The dot-free text is truncated to 18 digits because every 18-digit
                            // number fits a long. A value that still fails TryParse sets _longVers
                            // to 0.
                            if (strVers.Length > 18)
                                long.TryParse(strVers.Substring(0, 18), out _longVers);
                            else
                                long.TryParse(strVers, out _longVers);
                            try
                            {
                                // dotPos is found in the original text but applied to the dot-free
                                // one. The digits before the first dot are the same in both, so
                                // 10.0.1 (dotPos 2) gives 10 from 1001.
                                dotPos = reader.Value.IndexOf(".");
                                if (dotPos > -1)
                                    return (ushort)StringToInt(strVers.Substring(0, dotPos));
                                else
                                    return ushort.Parse(strVers.Substring(0, 2));
                            }
                            catch
                            {
                                try
                                {
                                    if (_longVers.ToString().Length > 0)//New sql format
                                        return ushort.Parse(_longVers.ToString()[0].ToString());
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while getting the version number");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End get version");
            }
            return 0;
        }

        /// <summary>
        /// Determines if it is an old version of db file
        /// </summary>
        /// <param name="filePath">The path where the db file was extracted</param>
        /// <returns></returns>
        private bool IsOldVersion(string filePath)
        {
            // Returns true when the element right after the first version element is named
            // old_version, and false for any other element. A missing file, no version element or
            // a read error also counts as old, which sends the file to the version 6 converter.
            try
            {
                Log.Info("Begin calculate is old version");
                if (!File.Exists(filePath))
                    return true;

                XmlTextReader reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower().Equals("version"))
                    {
                        do
                        {
                            reader.Read();
                        } while (reader.NodeType != XmlNodeType.Element);
                        if (reader.Name.ToLower().Equals("old_version"))
                            return true;
                        else
                            return false;
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while checking for the old version of DB");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End calculate is old version");
            }
            return true;//An error occurred so treat it as an old version
        }

        /// <summary>
        /// Determines if the db file is not a valid backup
        /// </summary>
        /// <param name="filePath">The path where the db file was extracted</param>
        /// <returns></returns>
        private bool IsInvalidBackup(string filePath)
        {
            // The file is accepted as a backup as soon as any version element is found. A missing
            // file, one without such an element, or a parse error marks it invalid. The reader is
            // closed in every case.
            XmlTextReader reader = null;
            try
            {
                Log.Info("Check backup file");
                if (!File.Exists(filePath))
                    return true;

                reader = new XmlTextReader(filePath);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower().Equals("version"))
                    {
                        return false;
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while checking for the old version of DB");
                Log.Exception(Ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                Log.Info("End check backup file");
            }
            return true;//No version found or an error occurred
        }
        /// <summary>
        /// This method booleaned if the config object is not null or connected (Socket talk)
        /// </summary>
        /// <returns>True if the connection to the ConfService still exists</returns>
        private bool Connected()
        {
            // Touching PhoneSystem.Root is enough to test the link. An exception while doing so
            // counts as not connected.
            try
            {
                Log.Info("Begin verify if connected");
                TCX.Configuration.PhoneSystem sys = TCX.Configuration.PhoneSystem.Root;//Once we make this call we already checked that the connection is available
                if (sys.Connected)
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                Log.Info("End verify if connected");
            }
            return false;
        }
        /// <summary>
        /// Converts string to int, returns int.MinValue for an empty string and 0 on error
        /// </summary>
        /// <param name="str">The string</param>
        /// <returns></returns>
        public static int StringToInt(string str)
        {
            // Empty text gives int.MinValue. Text that int.Parse rejects gives 0, including null,
            // which fails at Trim. Anything else gives its value after trimming, so " 42 " gives
            // 42.
            Log.Info("Begin convert string to int");
            if (str == string.Empty)
                return int.MinValue;
            int nbr = int.MinValue;
            try
            {
                nbr = int.Parse(str.Trim());
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                Log.Info("End convert string to int");
            }
            return nbr;
        }

        /// <summary>
        /// Maps each extension's first phone device from an old template file name to an installed
        /// one. Three sources are tried in order: a cache of names already resolved, the model read
        /// from the restored copy in the template store, and key matching on the old file name. A
        /// changed name is saved on the extension. An unmatched device gets the old template copied
        /// into the installed folder if it is missing there.
        /// </summary>
        private void CheckPhoneTemplates()
        {
            try
            {
                Log.Info("Begin check phone templates");
                string instPhTmplPath = Path.Combine(this._appDataPath, @"Data\Http\Templates\phones");
                string obsltPhTmplPhath = null;
                // If a template store was created but has no phones folder, nothing is done. If no
                // store was created, only the key matching applies and nothing is copied.
                if (!string.IsNullOrEmpty(_templTempDirName))
                    obsltPhTmplPhath = Path.Combine(Path.Combine(_appDataPath, _templTempDirName), "phones");
                if (!string.IsNullOrEmpty(obsltPhTmplPhath) && !Directory.Exists(obsltPhTmplPhath))
                    return;

                TCX.Configuration.Extension[] exts = TCX.Configuration.PhoneSystem.Root.GetTenants()[0].GetExtensions();
                _form.AddMessToDbListView("Checking extensions");
                _form.SetProgressVisible(true, true, "Checking extensions");
                bool fisrtExt = false;
                Dictionary<string, string> modelsToFile = null;
                Dictionary<string, string> fileToModels = null;
                Dictionary<string, string> phoneMdlToFileDict = new Dictionary<string, string>();
                foreach (TCX.Configuration.Extension extn in exts)
                {
                    if (extn.PhoneDevices.Length > 0)
                    {
                        // The installed model maps are built once, at the first extension that has
                        // a device. If the installed folder cannot be read, fixed default keys are
                        // used and the model lookup map is left empty.
                        if (!fisrtExt)
                        {
                            modelsToFile = GetInstalledModels(instPhTmplPath, out fileToModels);
                            if (modelsToFile == null)
                            {
                                fileToModels = new Dictionary<string, string>();
                                modelsToFile = new Dictionary<string, string>();
                                //Use default ones
                                modelsToFile["aastra"] = "aastra.ph.xml_Aastra 51i";
                                modelsToFile["grandstream"] = "grandstream.ph.xml_GrandStream GXP-1200";
                                modelsToFile["linksys"] = "linksys.ph.xml_Linksys SPA-901";
                                modelsToFile["snom"] = "snom.ph.xml_Snom 300";
                            }
                            fisrtExt = true;
                        }

                        XmlDocument oldPhTmplDoc = null;
                        string newFileName = null;
                        if (oldPhTmplDoc == null)
                            oldPhTmplDoc = new XmlDocument();
                        oldPhTmplDoc.XmlResolver = null;

                        try
                        {
                            // phoneMdlToFileDict caches model lookup results by old file name, so
                            // a template shared by many extensions is parsed only once. Names
                            // found by key matching are not cached.
                            if (phoneMdlToFileDict.ContainsKey(extn.PhoneDevices[0].TemplateFilename))
                            {
                                newFileName = phoneMdlToFileDict[extn.PhoneDevices[0].TemplateFilename];
                            }
                            else if (!string.IsNullOrEmpty(obsltPhTmplPhath) && File.Exists(Path.Combine(obsltPhTmplPhath, extn.PhoneDevices[0].TemplateFilename)))
                            {
                                oldPhTmplDoc.Load(Path.Combine(obsltPhTmplPhath, extn.PhoneDevices[0].TemplateFilename));
                                XmlNode modelNode = oldPhTmplDoc.SelectSingleNode("doc/header/name");
                                if (modelNode != null && fileToModels.ContainsKey(modelNode.InnerText))
                                {
                                    // The new name has the form installed file, underscore, model,
                                    // matching the values of the key map; file a.xml with model M
                                    // 100 gives a.xml_M 100.
                                    newFileName = string.Format("{0}_{1}", fileToModels[modelNode.InnerText], modelNode.InnerText);
                                    phoneMdlToFileDict[extn.PhoneDevices[0].TemplateFilename] = newFileName;
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            Log.Error(string.Format("The old phone template {0} could not be loaded", extn.PhoneDevices[0].TemplateFilename));
                            Log.Exception(Ex);
                        }

                        if (newFileName == null)
                        {
                            newFileName = GetNewFileName(modelsToFile, extn.PhoneDevices[0].TemplateFilename);
                        }

                        if (newFileName != null)
                        {//Save this name in the extension phone device
                            TCX.Configuration.PhoneDevice[] devs;
                            // Only the first device is changed, and the extension is saved only
                            // when the name actually differs.
                            if (extn.PhoneDevices[0].TemplateFilename != newFileName)
                            {
                                devs = extn.PhoneDevices;
                                devs[0].TemplateFilename = newFileName;
                                try
                                {
                                    extn.PhoneDevices = devs;
                                    extn.Save();
                                }
                                catch (Exception Ex)
                                {
                                    Log.Error(string.Format("An error occurred while trying to save the template file name for extension {0}", extn.Number));
                                    Log.Exception(Ex);
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(obsltPhTmplPhath))
                        {
                            string instTmplFilePath = null;
                            string obsltTmplFilePath = null;
                            //Unrecognized phone model. Copy that one from the restored directory if it does not exists
                            if (!File.Exists(instTmplFilePath = Path.Combine(instPhTmplPath, extn.PhoneDevices[0].TemplateFilename)))
                            {
                                if (File.Exists(obsltTmplFilePath = Path.Combine(obsltPhTmplPhath, extn.PhoneDevices[0].TemplateFilename)))
                                {
                                    try
                                    {
                                        File.Copy(obsltTmplFilePath, instTmplFilePath, true);
                                    }
                                    catch (Exception Ex)
                                    {
                                        Log.Error(string.Format("An error occurred while copying the following phone template file {0}", instTmplFilePath));
                                        Log.Exception(Ex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while updating the templates for extensions");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End check phone templates");
            }
            _form.SetProgressVisible(false, true, "");
        }

        /// <summary>
        /// Returns the value of the first key, in dictionary enumeration order, that occurs in the
        /// lower-cased old name. It returns null when none occurs or on error. The keys come
        /// lower-cased from GetInstalledModels or from the defaults.
        /// </summary>
        private string GetNewFileName(Dictionary<string, string> modelToFile, string oldFileName)
        {
            try
            {
                Log.Info("Begin get new file name");
                oldFileName = oldFileName.ToLower();
                foreach (var m in modelToFile)
                {
                    if (oldFileName.Contains(m.Key))
                        return m.Value;
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while getting the new file name");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End get new file name");
            }
            return null;
        }

        /// <summary>
        /// Reads every installed phone template except .png files. The returned map keys the
        /// lower-cased first word of each template's first model to file_model; first model X 100
        /// in a.xml gives key x with value a.xml_X 100. The out map keys every listed model to its
        /// file name. A file that fails to load is skipped, and an unreadable folder returns null.
        /// </summary>
        private Dictionary<string, string> GetInstalledModels(string instPhTmplPath, out Dictionary<string, string> modelsToFileDict)
        {
            modelsToFileDict = null;
            try
            {
                Log.Info("Begin get installed models");
                modelsToFileDict = new Dictionary<string, string>();
                string[] phoneFiles = Directory.GetFiles(instPhTmplPath);
                XmlDocument doc = new XmlDocument();
                Dictionary<string, string> mainModelToFile = new Dictionary<string, string>();

                foreach (string f in phoneFiles)
                {
                    try
                    {
                        if (Path.GetExtension(f).Equals(".png"))
                            continue;
                        doc.Load(f);
                    }
                    catch (Exception Ex)
                    {
                        Log.Error(string.Format("An error occurred while loading the following file {0}", f));
                        Log.Exception(Ex);
                        continue;
                    }
                    XmlNode model = doc.SelectSingleNode("doc/header/models");
                    //exception for polycom phones becase they have multiple type 550IP,450IP changing
                    //the firmeware (sip.cfg) the hardware model does not change. The first model is the main model
                    if (model != null && model.ChildNodes.Count > 0 && !model.ChildNodes[0].InnerText.Contains("polycom"))
                    {
                        // Templates whose first model contains the excluded string stay out of the
                        // key map, but their models still enter the out map below.
                        mainModelToFile[model.ChildNodes[0].InnerText.Split(' ')[0].ToLower()]
                            = string.Format("{0}_{1}", Path.GetFileName(f), model.ChildNodes[0].InnerText);
                    }
                    if (model != null)
                    {
                        foreach (XmlNode m in model.ChildNodes)
                        {
                            modelsToFileDict[m.InnerText] = Path.GetFileName(f);
                        }
                    }
                }
                return mainModelToFile;
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while obtaining the phone models");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End get installed models");
            }
            return null;
        }

        /// <summary>
        /// Checks and updates the gateway outbound caller Id field for the xml template files
        /// </summary>
        /// <param name="gwPrmDict">New created Gatewayparameter</param>
        /// <param name="gwPrmValueDict">New created GatewayParameterValue</param>
        private void CheckGatewaysOutBPrms(Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict, Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValueDict)
        {
            // For each gateway whose installed template exists and whose file name contains the
            // tested string, FromUserPart is bound to the template's ParameterOut value,
            // defaulting to $OutboundCallerId, and the gateway is saved. If the installed template
            // is missing and a store exists, the restored copy is copied in. Returns at once when
            // there are no gateways.
            try
            {
                Log.Info("Begin check gateways outbound parameters");
                TCX.Configuration.Gateway[] gws = TCX.Configuration.PhoneSystem.Root.GetGateways();
                if (gws.Length == 0)
                    return;

                _form.AddMessToDbListView("Checking gateways outbound parameters");
                _form.SetProgressVisible(true, true, "Checking gateways");
                string instTemplPath = Path.Combine(_appDataPath, @"Data\Http\Templates\gateway");
                string obsltTemplPath = null; //old template path
                if (!string.IsNullOrEmpty(_templTempDirName))
                    obsltTemplPath = Path.Combine(Path.Combine(_appDataPath, _templTempDirName), "gateway");

                List<TCX.Configuration.GatewayParameterBinding> bindList;
                bool templateExists = false;
                string filePath;
                foreach (TCX.Configuration.Gateway g in gws)
                {
                    // The bindings are copied into a list so UpdateOrCreateGwPrmBind can change or
                    // append entries before they are assigned back to OutboundParams.
                    bindList = new List<TCX.Configuration.GatewayParameterBinding>(g.OutboundParams);
                    filePath = Path.Combine(instTemplPath, g.TemplateFilename);
                    if ((templateExists = File.Exists(filePath)) && g.TemplateFilename.ToLower().Contains("patton"))
                    {
                        string outCallerIdVal = "$OutboundCallerId";
                        XmlDocument gwTemplate = null;
                        if (gwTemplate == null)
                            gwTemplate = new XmlDocument();
                        try
                        {
                            gwTemplate.Load(filePath);
                            XmlNode tempatePrm = gwTemplate.SelectSingleNode("doc/data/device/field[@name='ParameterOut'][@parameter='FromUserPart']");
                            outCallerIdVal = tempatePrm != null ? tempatePrm.InnerText : "$OutboundCallerId";
                        }
                        catch (Exception Ex)
                        {
                            Log.Error(string.Format("An error occurred while loading file {0}", filePath));
                            Log.Exception(Ex);
                        }

                        UpdateOrCreateGwPrmBind(g, bindList, "FromUserPart", outCallerIdVal,
                            gwPrmDict, gwPrmValueDict);
                        try
                        {
                            g.OutboundParams = bindList.ToArray();
                            g.Save();
                        }
                        catch (Exception Ex)
                        {
                            Log.Error(string.Format("An error occurred while saving the following gateway {0}", g.Name));
                            Log.Exception(Ex);
                        }
                    }
                    else if (!templateExists && !string.IsNullOrEmpty(obsltTemplPath))
                    {
                        string oldtemplPath;
                        if (File.Exists(oldtemplPath = Path.Combine(obsltTemplPath, g.TemplateFilename)))
                        {
                            try
                            {
                                // The destination is the installed gateway template folder, which
                                // is the parent of filePath.
                                File.Copy(oldtemplPath, Path.Combine(Directory.GetParent(filePath).FullName, g.TemplateFilename), true);
                            }
                            catch (Exception Ex)
                            {
                                Log.Error("An error occurred while copying the gateway template file to installed location");
                                Log.Exception(Ex);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while restoring the gateway templates");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End check gateways outbound parameters");
            }
            _form.SetProgressVisible(false, true, "");
        }

        /// <summary>
        /// Checks and updates the voip provider outbound caller Id field for the xml template files
        /// </summary>
        /// <param name="gwPrmDict">New created Gatewayparameter</param>
        /// <param name="gwPrmValueDict">New created GatewayParameterValue</param>
        private void CheckVPOutboundParameters(Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict, Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValueDict)
        {
            // For each provider, the four outbound caller fields are bound to the installed
            // template's ParameterOut values where present. When the template is missing they get
            // fixed defaults, and the restored template is copied in with those fields patched. A
            // provider whose template fails to load is skipped. The store note is added only when
            // at least one provider exists.
            try
            {
                Log.Info("Begin check voip provider outbound parameters");
                string instTemplPath = Path.Combine(_appDataPath, @"Data\Http\Templates\provider");
                string restTemplPath = null;
                if (!string.IsNullOrEmpty(_templTempDirName))
                    restTemplPath = Path.Combine(Path.Combine(_appDataPath, _templTempDirName), "provider");
                string tempPath;
                TCX.Configuration.PhoneSystem ps = TCX.Configuration.PhoneSystem.Root;
                XmlNode nodeTmp;
                XmlDocument templateFile = null;
                TCX.Configuration.VoipProvider[] vps = ps.GetVoipProviders();
                if (vps.Length == 0)
                    return;
                _form.AddMessToDbListView("Checking voip providers outbound parameters");
                _form.SetProgressVisible(true, true, "Checking providers");
                List<TCX.Configuration.GatewayParameterBinding> bindList;
                foreach (TCX.Configuration.VoipProvider v in vps)
                {
                    bindList = new List<TCX.Configuration.GatewayParameterBinding>(v.OutboundParams);
                    tempPath = Path.Combine(instTemplPath, v.TemplateFilename);
                    if (File.Exists(tempPath))
                    {
                        if (templateFile == null)//Only create one xml document and reuse it
                            templateFile = new XmlDocument();
                        try
                        {
                            templateFile.Load(tempPath);
                        }
                        catch (Exception Ex)
                        {
                            Log.Error(string.Format("An error occurred while loading file {0}", tempPath));
                            Log.Exception(Ex);
                            continue;
                        }
                        nodeTmp = templateFile.SelectSingleNode("doc/data/device/field[@name='ParameterOut'][@parameter='FromDisplayName']");
                        if (nodeTmp != null)
                        {
                            // VoipProvider is passed where a Gateway is expected, so one binding
                            // helper serves both providers and gateways. The parameter name comes
                            // from the matched attribute itself.
                            UpdateOrCreateGwPrmBind(v, bindList, nodeTmp.Attributes["parameter"].Value, nodeTmp.InnerText,
                                gwPrmDict, gwPrmValueDict);
                        }

                        nodeTmp = templateFile.SelectSingleNode("doc/data/device/field[@name='ParameterOut'][@parameter='RemotePartyIDCallingPartyDisplayName']");
                        if (nodeTmp != null)
                        {
                            UpdateOrCreateGwPrmBind(v, bindList, nodeTmp.Attributes["parameter"].Value, nodeTmp.InnerText,
                                gwPrmDict, gwPrmValueDict);
                        }

                        nodeTmp = templateFile.SelectSingleNode("doc/data/device/field[@name='ParameterOut'][@parameter='RemotePartyIDCallingPartyUserPart']");
                        if (nodeTmp != null)
                        {
                            UpdateOrCreateGwPrmBind(v, bindList, nodeTmp.Attributes["parameter"].Value, nodeTmp.InnerText,
                                gwPrmDict, gwPrmValueDict);
                        }

                        nodeTmp = templateFile.SelectSingleNode("doc/data/device/field[@name='ParameterOut'][@parameter='RemotePartyIDCallingPartyHostPart']");
                        if (nodeTmp != null)
                        {
                            UpdateOrCreateGwPrmBind(v, bindList, nodeTmp.Attributes["parameter"].Value, nodeTmp.InnerText,
                                gwPrmDict, gwPrmValueDict);
                        }
                    }
                    else//This case we must copy this missing template file
                    {
                        UpdateOrCreateGwPrmBind(v, bindList, "FromDisplayName", "$OutboundCallerId",
                                gwPrmDict, gwPrmValueDict);
                        UpdateOrCreateGwPrmBind(v, bindList, "RemotePartyIDCallingPartyDisplayName", "$OutboundCallerId",
                                                                    gwPrmDict, gwPrmValueDict);
                        UpdateOrCreateGwPrmBind(v, bindList, "RemotePartyIDCallingPartyUserPart", "$OutboundCallerId",
                                gwPrmDict, gwPrmValueDict);
                        UpdateOrCreateGwPrmBind(v, bindList, "RemotePartyIDCallingPartyHostPart", "$GWHostPort",
                                gwPrmDict, gwPrmValueDict);
                        if (!string.IsNullOrEmpty(restTemplPath))//But only if there are other templates as well 
                         CopyRestTempl(Path.Combine(restTemplPath, v.TemplateFilename),instTemplPath);
                    }
                    try
                    {
                        v.OutboundParams = bindList.ToArray();
                        v.Save();
                    }
                    catch (Exception Ex)
                    {
                        Log.Error("An error occurred while saving the updated voip provider, CheckOutboundParameters");
                        Log.Exception(Ex);
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while restoring the old voip providers");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End check voip provider outbound parameters");
            }

            string message = "Note: Changes were made to the Phone templates. A copy of the previous templates " +
                                    "was restored and placed in the following location: \\BRIVOLIA\\Data\\Http\\Templates\\{0}). " +
                                    "\r\nThis was done so as not to overwrite the current " +
                                    "templates with older versions.";
            _form.AddFinishMessage(string.Format(message, Path.GetFileName(_templTempDirName)));
            _form.SetProgressVisible(false, true, "");
        }

        /// <summary>
        /// Loads the restored provider template and makes sure the four outbound caller fields
        /// exist under doc/data/device. It writes the file into the installed folder under the same
        /// name and copies its header image when that exists. Nothing is written when the file or
        /// the device node is missing.
        /// </summary>
        private void CopyRestTempl(string restPvTemplFile, string instTemplPath)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                Log.Info("Begin copy restore template");
                if (!File.Exists(restPvTemplFile))
                    return;
                doc.Load(restPvTemplFile);
                XmlNode parentNode = doc.SelectSingleNode("doc/data/device");
                if (parentNode == null)
                    return;
                string imageparentPath = Directory.GetParent(restPvTemplFile).FullName;
                XmlNode imageNode = doc.SelectSingleNode("doc/header/image");
                if(imageNode != null)
                {
                    // The image path is relative to the restored template's folder. Without an
                    // image node the path stays the folder itself, which File.Exists rejects, so
                    // no image is copied.
                    imageparentPath = Path.Combine(imageparentPath, imageNode.InnerText);
                }
                CheckAndCopyXmlNode("FromDisplayName", "$OutboundCallerId", doc, parentNode);
                CheckAndCopyXmlNode("RemotePartyIDCallingPartyDisplayName", "$OutboundCallerId", doc, parentNode);
                CheckAndCopyXmlNode("RemotePartyIDCallingPartyUserPart", "$OutboundCallerId", doc, parentNode);
                CheckAndCopyXmlNode("RemotePartyIDCallingPartyHostPart", "$GWHostPort", doc, parentNode);
                doc.Save(Path.Combine(instTemplPath, Path.GetFileName(restPvTemplFile)));
                if (File.Exists(imageparentPath))
                    File.Copy(imageparentPath, Path.Combine(instTemplPath, Path.GetFileName(imageparentPath)), true);
            }
            catch (Exception Ex)
            {
                Log.Error(string.Format("An error occurred while copying the missing provider template {0}", restPvTemplFile));
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End copy restore template");
            }

        }

        /// <summary>
        /// Adds a read-only ParameterOut field for prmName with text prmVal when none exists. An
        /// existing field whose trimmed text differs gets its text replaced. Changes stay in doc
        /// until CopyRestTempl saves it.
        /// </summary>
        private void CheckAndCopyXmlNode(string prmName, string prmVal, XmlDocument doc, XmlNode parentNode)
        {
            try
            {
                Log.Info("Begin check and copy xml node");
                XmlNode tmpParam = parentNode.SelectSingleNode(string.Format("field[@name='ParameterOut'][@parameter='{0}']", prmName));
                if (tmpParam == null)
                {
                    XmlElement fieldElem = doc.CreateElement("field");
                    fieldElem.InnerText = prmVal;
                    fieldElem.InnerXml = prmVal;
                    XmlAttribute attrib = doc.CreateAttribute("status");
                    attrib.Value = "readonly";
                    fieldElem.Attributes.Append(attrib);
                    attrib = doc.CreateAttribute("name");
                    attrib.Value = "ParameterOut";
                    fieldElem.Attributes.Append(attrib);
                    attrib = doc.CreateAttribute("custom");
                    attrib.Value = "";
                    fieldElem.Attributes.Append(attrib);
                    attrib = doc.CreateAttribute("parameter");
                    attrib.Value = prmName;
                    fieldElem.Attributes.Append(attrib);
                    parentNode.AppendChild(fieldElem);
                }
                else if (!tmpParam.InnerText.Trim().Equals(prmVal))
                {
                    tmpParam.InnerText = prmVal;
                }
            }
            catch (Exception Ex)
            {
                Log.Error(string.Format("An error occurred while copying the following node {0}", prmName));
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End check and copy xml node");
            }
        }

        /// <summary>
        /// This method checks if the gateway parameter exists or not. If it exists then we check and update its values if
        /// necesarry. If it doesn't exist we create it.
        /// </summary>
        /// <param name="gw">The current gateway to check</param>
        /// <param name="gwpBindList">The list of current parameter bindings</param>
        /// <param name="prmName">The name of the parameter</param>
        /// <param name="prmValName">The value of the parameter</param>
        /// <param name="gwPrmDict">Contains the current gateway parameters</param>
        /// <param name="gwPrmValDict">Contains the gateway current gateway parameter values</param>
        private void UpdateOrCreateGwPrmBind(TCX.Configuration.Gateway gw, List<TCX.Configuration.GatewayParameterBinding> gwpBindList, string prmName,
            string prmValName, Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict, Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValDict)
        {
            // Bindings are matched by parameter name. A found binding gets a new value only when
            // the wanted value name exists in gwPrmValDict. A missing binding is created only when
            // both the parameter and the value exist in the maps. The list is changed in place,
            // and the caller assigns it back and saves.
            Log.Info("Begin update or create gateway parameter binding");
            bool parmFound = false;
            foreach (TCX.Configuration.GatewayParameterBinding p in gwpBindList)
            {
                if (p.Param != null && p.Param.Name == prmName)
                {
                    parmFound = true;
                    if (p.Value.Name != prmValName && gwPrmValDict.ContainsKey(prmValName))
                    {
                        p.Value = gwPrmValDict[prmValName];
                    }
                    break;
                }
            }
            if (!parmFound)//Then it is a V6 version Create the binding 
            {
                TCX.Configuration.GatewayParameterBinding outBind = CreateGwPrmBind(gw, prmName, prmValName, gwPrmDict, gwPrmValDict);
                if (outBind != null)
                    gwpBindList.Add(outBind);
            }
            Log.Info("End update or create gateway parameter binding");
        }

        /// <summary>
        /// Returns null when either name is missing from its map, and the caller then skips adding
        /// a binding.
        /// </summary>
        private TCX.Configuration.GatewayParameterBinding CreateGwPrmBind(TCX.Configuration.Gateway gw, string prmName, string prmValName,
         Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict, Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValDict)
        {
            Log.Info("Begin create gateway parameter binding");
            if (gwPrmDict.ContainsKey(prmName) && gwPrmValDict.ContainsKey(prmValName))
            {
                TCX.Configuration.GatewayParameterBinding g = gw.CreateGatewayParameterBinding();
                g.Param = gwPrmDict[prmName];
                g.Value = gwPrmValDict[prmValName];
                return g;
            }
            Log.Info("End create gateway parameter binding");
            return null;
        }

        /// <summary>
        /// Indexes all gateway parameters and all parameter values by name. For duplicate names,
        /// the last one listed wins.
        /// </summary>
        private void CreateGwPrms(TCX.Configuration.PhoneSystem ps, out Dictionary<string, TCX.Configuration.GatewayParameter> gwPrmDict, out Dictionary<string, TCX.Configuration.GatewayParameterValue> gwPrmValDict)
        {
            Log.Info("Begin create gateway parameters");
            TCX.Configuration.GatewayParameter[] gwParams = ps.GetGatewayParameters();
            gwPrmDict = new Dictionary<string, TCX.Configuration.GatewayParameter>();
            foreach (TCX.Configuration.GatewayParameter g in gwParams)
            {
                gwPrmDict[g.Name] = g;
            }
            TCX.Configuration.GatewayParameterValue[] gwParVal = ps.GetGatewayParameterValues();
            gwPrmValDict = new Dictionary<string, TCX.Configuration.GatewayParameterValue>();
            foreach (TCX.Configuration.GatewayParameterValue v in gwParVal)
            {
                gwPrmValDict[v.Name] = v;
            }
            Log.Info("End create gateway parameters");
        }

        /// <summary>
        /// This method converts the old prompts from version 7 bigger 
        /// </summary>
        private void ConvertOldPrompts()
        {
            // Finds the reference prompt set by its fixed folder value and indexes its prompts by
            // ID. CompareAndCopyPrmtSet then fills every other set from it. The conversion stops
            // with an error when the reference set is absent.
            try
            {
                Log.Info("Begin convert old prompts");
                _form.AddMessToDbListView("Checking custom prompts");
                _form.SetProgressVisible(true, true, "Checking prompts");
                TCX.Configuration.PromptSet[] promptSets = TCX.Configuration.PhoneSystem.Root.GetPromptSets();
                TCX.Configuration.PromptSet enPromptSet = null;
                foreach (TCX.Configuration.PromptSet p in promptSets)
                {
                    if (p.Folder.Equals("8210986B-9412-497f-AD77-3A554F4A9BDB"))//The en tournament prompt
                    {
                        enPromptSet = p;
                        break;
                    }
                }

                if (enPromptSet == null)
                {
                    Log.Error("Prompt conversion stopped. The standard english prompt cannot be found ");
                    return;
                }
                string promptsPath = Path.Combine(_appDataPath, @"Data\Ivr\Prompts\Sets");
                string enPromptPath = Path.Combine(promptsPath, enPromptSet.Folder);
                Dictionary<string, TCX.Configuration.Prompt> enPrmptDict = new Dictionary<string, TCX.Configuration.Prompt>();
                foreach (TCX.Configuration.Prompt p in enPromptSet.Prompts)
                {
                    enPrmptDict[p.ID] = p;
                }
                foreach (TCX.Configuration.PromptSet p in promptSets)
                {
                    if (p.Folder.Equals("8210986B-9412-497f-AD77-3A554F4A9BDB"))//english does not needs checking
                        continue;
                    CompareAndCopyPrmtSet(p, enPrmptDict, promptsPath, enPromptPath);
                }
            }
            catch (Exception Ex)
            {
                Log.Error("A critical exception occurred while converting the old version 7 prompts");
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End convert old prompts");
            }
            _form.SetProgressVisible(false, true, "");
        }

        //If there are any missing prompts fill in the gaps with the ones from the original english prompt set
        private void CompareAndCopyPrmtSet(TCX.Configuration.PromptSet otherPromptSet, Dictionary<string, TCX.Configuration.Prompt> enPrmptDict, string promptsPath, string enPrmptPath)
        {
            // If the reference has prompts A, B and C and this set has only A, then B and C are
            // created with the reference file names and transcriptions. Their audio files are
            // copied into this set's folder when present, and the set is saved with three prompts.
            // Nothing is saved when no prompt is missing or when this set's folder does not exist.
            try
            {
                Log.Info("Begin compare and copy parameter set");
                Dictionary<string, TCX.Configuration.Prompt> otherPromptDict = new Dictionary<string, TCX.Configuration.Prompt>();
                foreach (TCX.Configuration.Prompt p in otherPromptSet.Prompts)
                {
                    otherPromptDict[p.ID] = p;
                }
                string otherPromptPath = Path.Combine(promptsPath, otherPromptSet.Folder);
                if (!Directory.Exists(otherPromptPath))
                {
                    Log.Error("the prompt directory cannot be found for the following prompt: " + otherPromptSet.Folder);
                    return;
                }

                TCX.Configuration.Prompt addedPrompt;
                bool atLeastOne = false;
                foreach (KeyValuePair<string, TCX.Configuration.Prompt> p in enPrmptDict)
                {
                    if (!otherPromptDict.ContainsKey(p.Key))
                    {
                        atLeastOne = true;
                        addedPrompt = otherPromptSet.CreatePrompt();
                        addedPrompt.Filename = p.Value.Filename;
                        addedPrompt.ID = p.Value.ID;
                        addedPrompt.Transcription = p.Value.Transcription;
                        otherPromptDict[p.Key] = addedPrompt;
                        if (File.Exists(Path.Combine(enPrmptPath, p.Value.Filename)))
                            File.Copy(Path.Combine(enPrmptPath, p.Value.Filename), Path.Combine(otherPromptPath, p.Value.Filename), true);
                    }
                }
                if (atLeastOne)
                {
                    TCX.Configuration.Prompt[] promptsArr = new TCX.Configuration.Prompt[otherPromptDict.Values.Count];
                    otherPromptDict.Values.CopyTo(promptsArr, 0);
                    otherPromptSet.Prompts = promptsArr;
                    otherPromptSet.Save();
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while comparing and coying the following prompt: " + otherPromptSet.Folder);
                Log.Exception(Ex);
            }
            finally
            {
                Log.Info("End compare and copy parameter set");
            }
        }

        /// <summary>
        /// Convert the group properties to a 32 bit format (Introduced in 9.12)
        /// </summary>
        private void ConevertGroupProp()
        {
            // Adds an allq right with e=1 to each group's ASSISTANTADMINRIGHTS value. Its
            // ASSISTANTRIGHTS value gets e=1 for the __MANAGEMENT__ group and e=0 for the others.
            // One XmlDocument is reused, since AddQueueRight reloads it for each property.
            try
            {
                TCX.Configuration.Group[] allGrps = TCX.Configuration.PhoneSystem.Root.GetExtensionGroups();
                TCX.Configuration.GroupProperty grpProp;
                XmlDocument tempDoc = new XmlDocument();
                foreach (TCX.Configuration.Group g in allGrps)
                {
                    grpProp = g.GetPropertyByName("ASSISTANTADMINRIGHTS");
                    if (grpProp != null)
                    {
                        AddQueueRight(tempDoc, grpProp, "1");
                    }
                    grpProp = g.GetPropertyByName("ASSISTANTRIGHTS");
                    if (grpProp != null)
                    {
                        AddQueueRight(tempDoc, grpProp, g.Name.Equals("__MANAGEMENT__") ? "1" : "0");
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while converting the group properties");
                Log.Exception(Ex);
            }
        }

        /// <summary>
        /// Parses the property value as XML and appends allq with attribute e to the document's
        /// first child, so &lt;r&gt;&lt;x/&gt;&lt;/r&gt; becomes &lt;r&gt;&lt;x/&gt;&lt;allq e="1"
        /// /&gt;&lt;/r&gt;, then saves. A value that already has r/allq is left unchanged, so a
        /// second run adds nothing.
        /// </summary>
        private void AddQueueRight(XmlDocument grpPropDoc, TCX.Configuration.GroupProperty grpProp, string value)
        {
            try
            {
                grpPropDoc.LoadXml(grpProp.Value);
                XmlNode node = grpPropDoc.SelectSingleNode("r/allq");
                if (node != null)//if the node exists don't add anything because there is a problem with wrong values
                    return;
                node = grpPropDoc.CreateElement("allq");
                XmlAttribute atrib = grpPropDoc.CreateAttribute("e");
                atrib.Value = value;
                node.Attributes.Append(atrib);
                grpPropDoc.ChildNodes[0].AppendChild(node);
                grpProp.Value = grpPropDoc.OuterXml;
                grpProp.Save();
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while reading the group rights");
                Log.Exception(Ex);
            }
        }

        /// <summary>
        /// This method checks if the gateways and proceeds with the process of updating the gateway names
        /// </summary>
        private void CheckAnUpdateGatewayNames()
        {
            // Gives a name variable to PBX, BRI and FXO gateways that lack one, taking it from
            // their installed template. Gateways of other types, those already named, and those
            // whose template yields no name are left as they are.
            _form.AddMessToDbListView("Checking gateways");
            _form.SetProgressVisible(true, true, "Checking gateways");
            try
            {
                TCX.Configuration.Gateway[] gws = TCX.Configuration.PhoneSystem.Root.GetGateways();
                string gatewayName;
                Dictionary<string, string> varChoices;
                foreach (TCX.Configuration.Gateway g in gws)
                {
                    if (!g.VariableChoices.ContainsKey("name"))
                    {
                        if (g.Type == TCX.Configuration.GatewayType.GW_PBX || g.Type == TCX.Configuration.GatewayType.GW_6_PBX
                     || g.Type == TCX.Configuration.GatewayType.GW_BRI || g.Type == TCX.Configuration.GatewayType.GW_FXO)
                        {
                            gatewayName = GetGatewayName(g);
                            if (gatewayName != string.Empty)
                            {
                                varChoices = g.VariableChoices;
                                varChoices["name"] = gatewayName;
                                g.VariableChoices = varChoices;
                                g.Save();
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                Log.Error("An error occurred while reading the gateway name");
                Log.Exception(Ex);
            }
            finally
            {
                _form.SetProgressVisible(false, true, "");
            }
        }

        /// <summary>
        /// Returns the text of the first name element in the gateway's installed template that
        /// directly holds text. It returns empty when the file is missing, no such element exists,
        /// or reading fails.
        /// </summary>
        private string GetGatewayName(TCX.Configuration.Gateway gateway)
        {
            XmlTextReader reader = null;
            try
            {
                string gwPath = Path.Combine(Path.Combine(_appDataPath, @"Data\Http\Templates\gateway"), gateway.TemplateFilename);
                if (!File.Exists(gwPath))
                    return string.Empty;

                reader = new XmlTextReader(gwPath);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.ToLower().Equals("name"))
                    {
                        reader.Read();
                        if (reader.NodeType == XmlNodeType.Text)
                            return reader.Value;
                    }
                }
            }
            catch
            { }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return string.Empty;
        }
        #endregion
    }//class
}//namespace
