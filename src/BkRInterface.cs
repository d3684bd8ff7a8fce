using System.Drawing;
using System.Windows.Forms;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// The contract the backup and restore logic uses to read the chosen options and to report
    /// messages and progress back to a front end.
    /// </summary>
    public interface BkRInterface
    {
        bool InclCallRecording { get; }
        bool InclVoiceMail { get; }
        bool InclVoicePropts { get; }
        bool InclCallHist { get; }
        bool InclFirmware { get; }
        bool ActiveSync { get; }
        bool HasInterface { get; }

        void AddMessToDbListView(string mess);
        void AddMessToFilesListView(string mess);

        void SetProgressVisible(bool visible, bool nonEnding, string str);
        void SetProgressionValue(int value);
        void AddFinishMessage(string mess, Color c, FontStyle fs, Font f);
        void SetStatusMessage(string mess);
        void OperationCompleted();
        void SetFileProgressVisible(bool visible, bool nonEnding, string str);
        void SetFileProgressValue(int value);
        void ShowMessageBox(string mess, MessageBoxIcon iconType);
    }
}
