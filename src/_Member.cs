/*
 * Pairs iddn with a priority. CompareTo orders members by priority alone, in ascending order, so
 * equal priorities compare as equal whatever their iddn.
 */
using System;

namespace BackupAndRestoreDb
{
    class _Member : IComparable<_Member>
    {
        internal int iddn;
        internal int priority;
        internal _Member(int iddn, int priority)
        {
            this.iddn = iddn;
            this.priority = priority;
        }

        public int CompareTo(_Member m)
        {
            return priority.CompareTo(m.priority);
        }
    }

}
