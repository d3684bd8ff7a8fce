/*
 * Declares the Windows IP Helper calls that list TCP and UDP endpoints along with the owning
 * process id of each; a caller sizes a buffer, fills it, then reads a TcpTable count followed by
 * that many TcpRow entries.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BackupAndRestoreDb
{
    /// <summary>
    /// The iphlpapi.dll declarations behind ManagedIpHelper's TCP and UDP tables.
    /// </summary>
    public static class IpHelper
    {
        public const uint UINT_NO_ERROR = 0;
        /// <summary>
        /// IPv4 (AF_INET), so only IPv4 rows come back.
        /// </summary>
        public const int AfInet = 2;

        /// <summary>
        /// With a zero pointer, only the needed byte size is written to tcpTableLength.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, TcpTableType tcpTableType, int reserved = 0);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int GetExtendedUdpTable(byte[] udpTable, out int udpTableLength, bool sort, int ipVersion, UDP_TABLE_CLASS tableClass, int reserved = 0);

        public enum TcpTableType
        {
            OwnerPidAll = 5
        }

        public enum UDP_TABLE_CLASS
        {
            UDP_TABLE_OWNER_PID = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TcpTable
        {
            public uint length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public TcpState state;
            public uint localAddr;
            /// <summary>
            /// The port is in network byte order: localPort1 * 256 + localPort2, so 0x1F, 0x90
            /// gives 8080.
            /// </summary>
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            public int owningPid;
        }
    }
}
