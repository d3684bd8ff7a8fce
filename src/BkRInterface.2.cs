using System.Windows.Forms;
using System.Drawing;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// Shows or hides a progress bar with a label; nonEnding selects a progress display without a
    /// known end.
    /// </summary>
    public delegate void SetVisibleDelegate(bool visible,bool nonEnding,string labelText);
    public delegate void SetProgresFilesVisibleDelegate(bool visible,bool nonEnding,string labelText);
    public delegate void SetProgressValue(int Value);
    public delegate void SetLabelTextDelegate(string s);
    public delegate void EmptyArgsDelegate();
    /// <summary>
    /// Contract through which the backup and restore work reads the user's choices and reports to
    /// the user interface.
    /// </summary>
    public interface BkRInterface
    {
        bool InclCallRecording
        {
            get;
        }
        bool InclVoiceMail
        {
            get;
        }
        bool InclVoicePropts
        {
            get;
        }
        
        bool InclCallHist
        {
            get;
        }
        bool InclFirmware
        {
            get;
        }
        /// <summary>
        /// Read-only flags; each Incl property selects whether that kind of data is included.
        /// </summary>
        bool HasInterface
        {
            get;
        }
        bool ActiveSync
        {
            get;
        }
        void AddMessToDbListView(string mess);
        void AddMessToFilesListView(string mess);
        /// <summary>
        /// nonEnding asks for a progress display without a fixed end, such as a marquee bar.
        /// </summary>
        void SetProgressVisible(bool visible,bool nonEnding,string str);
        void SetFileProgressVisible(bool visible,bool nonEnding,string str);
        void SetFileProgressValue(int value);
        void SetProgressionValue(int value);
        void AddFinishMessage(string mess,Color c,
            FontStyle fs,Font f);
        void SetStatusMessage(string mess);
        /// <summary>
        /// Signals that the whole operation has finished.
        /// </summary>
        void OperationCompleted();
        void ShowMessageBox(string mess, MessageBoxIcon icon);
        

    }
}
