/*
 * Holds one foreign-key link as four strings: the foreign table, its key, the matching local key
 * and a condition. All four are set by the constructor.
 */
namespace BackupAndRestoreDb
{
    class ForeignReference
    {
        internal string ForeignTable = string.Empty;
        internal string ForeignKey = string.Empty;
        internal string LocalKey = string.Empty;
        internal string Condition = string.Empty;
        internal ForeignReference(string foreigntable, string foreignkey, string localkey, string condition)
        {
            ForeignTable = foreigntable;
            ForeignKey = foreignkey;
            LocalKey = localkey;
            Condition = condition;
        }
    }
}
