/*
 * Pairs a codec id with a priority and orders instances by ascending priority, so sorting puts
 * lower priority values first.
 */
using System;

namespace BackupAndRestoreDb
{
    class _GatewayCodec : IComparable<_GatewayCodec>
    {
        public _GatewayCodec(int fkidcodec,int priority)
        {
            this.fkidcodec = fkidcodec;
            this.priority = priority;
        }
        public int CompareTo(_GatewayCodec gatewaycodec)
        {
            return this.priority.CompareTo(gatewaycodec.priority);
        }

        public int fkidcodec;
        public int priority;
    }
}
