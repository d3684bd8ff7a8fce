/*
 * Callback type that takes a single message string and returns nothing.
 */
namespace BackupAndRestoreDb
{
    public delegate void AddMessageDelegate(string mess);
}
