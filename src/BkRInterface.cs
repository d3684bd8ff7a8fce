/*
 * Declares the callback contract between the backup controller and its front end. It covers the
 * include flags and ActiveSync that a front end exposes, HasInterface to say whether a graphical
 * interface is attached, and methods for messages, progress bars, completion and dialogs. The
 * delegate types match the signatures of the progress, label and no-argument methods.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BackupAndRestoreDb
{
    public delegate void SetVisibleDelegate(bool visible,bool nonEnding,string labelText);
    public delegate void SetProgresFilesVisibleDelegate(bool visible,bool nonEnding,string labelText);
    public delegate void SetProgressValue(int Value);
    public delegate void SetLabelTextDelegate(string s);
    public delegate void EmptyArgsDelegate();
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
        /// <summary>
        /// Only the text is required; the colour defaults to default(Color), the style to Regular
        /// and the font to null.
        /// </summary>
        void AddFinishMessage(string mess, Color c = default(Color), FontStyle fs = FontStyle.Regular, Font f = null);
        void SetStatusMessage(string mess);
        void OperationCompleted();
        void SetFileProgressVisible(bool visible, bool nonEnding, string str);
        void SetFileProgressValue(int value);
        void ShowMessageBox(string mess, MessageBoxIcon iconType);
    }
}
