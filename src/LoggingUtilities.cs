/*
 * Collects network and process diagnostics into a fresh folder under the temp path and returns
 * that folder's path. WriteOtherLogs wraps WriteExtraLogging, which writes five timestamped text
 * files. These are a netstat-style table built from ManagedIpHelper, the captured output of
 * netstat -ano, ipconfig /all and route print, and a table of running processes. ManagedIpHelper
 * reads TCP and UDP tables through native IpHelper calls and falls back to IPGlobalProperties,
 * whose rows carry process ID -1. Errors are logged and the remaining sections still run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace BackupAndRestoreDb
{
    public static class ExtraLogging
    {
        /// <summary>
        /// Writes one fixed-width line per TCP connection, then one per UDP endpoint. A row whose
        /// process lookup or formatting throws is logged and skipped, so a process that has exited
        /// does not stop the table. Rows with ProcessId -1 come from the .NET fallback and show
        /// "unknown" as the name.
        /// </summary>
        static void WriteCustomNetStatInfo(StreamWriter sw)
        {
            try
            {
                sw.WriteLine("Active Connections");
                sw.WriteLine();
                sw.WriteLine("  Proto  Local Address          Foreign Address        State         PID     Process Name");
                string procName;
                System.Diagnostics.Process p;
                List<TcpRow> tcpRows = ManagedIpHelper.GetExtendedTcpTable();
                // A null list means both the native call and the fallback gave nothing, so a note
                // is written instead of rows.
                if (tcpRows != null)
                {
                    foreach (TcpRow row in tcpRows)
                    {
                        try
                        {
                            procName = "unknown";
                            if (row.ProcessId != -1)
                            {
                                p = System.Diagnostics.Process.GetProcessById(row.ProcessId);
                                if (p != null)
                                    procName = p.ProcessName;
                            }
                            // The column widths match the header above: 7 for protocol, 23 for
                            // each endpoint, 14 for state and 8 for PID.
                            sw.WriteLine(
                                "  {0,-7}{1,-23}{2, -23}{3,-14}{4, -8}{5}",
                                "TCP",
                                row.LocalEndPoint,
                                row.RemoteEndPoint,
                                row.State,
                                row.ProcessId,
                                procName);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("An error occurred while writing an tcp connection");
                            Log.Exception(ex);
                        }
                    }
                }
                else
                {
                    sw.WriteLine("TCP active connections could not be collected. Please check the backup restore log");
                }
                sw.WriteLine();
                sw.WriteLine("UDP");
                sw.WriteLine();
                // Unlike the TCP section, a null UDP list writes nothing after the heading.
                List<UdpRow> udpRows = ManagedIpHelper.GetUdpConnections();
                if (udpRows != null)
                {
                    foreach (UdpRow row in udpRows)
                    {
                        try
                        {
                            procName = "unknown";
                            if (row.ProcessId != -1)
                            {
                                p = System.Diagnostics.Process.GetProcessById(row.ProcessId);
                                if (p != null)
                                    procName = p.ProcessName;
                            }
                            sw.WriteLine("  {0,-7}{1, -60}{2, -8}{3}", "UDP", row.LocalEndPoint, row.ProcessId, procName);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("An error occurred while writing and UDP connection");
                            Log.Exception(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while writing the net stat file");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns an empty string only if WriteExtraLogging itself throws. Its sections catch
        /// their own errors, so a path can be returned even when some files could not be written.
        /// </summary>
        public static string WriteOtherLogs()
        {
            try
            {
                return WriteExtraLogging();
            }
            catch (Exception ex)
            {
                Log.Error("Ann error occurred in WriteOtherLogs");
                Log.Exception(ex);
            }
            return string.Empty;
        }
        static string WriteExtraLogging()
        {
            // Deleting any earlier folder first leaves only the files of the latest run. If
            // deleting or creating the folder fails, the error is logged, and the file writes
            // below may fail and be logged too.
            string logDir = Path.Combine(Path.GetTempPath(), "SOLLAVEXExtraLogging");
            try
            {
                if (Directory.Exists(logDir))
                    Directory.Delete(logDir, true);
                Directory.CreateDirectory(logDir);
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while writing the extra logging dir");
                Log.Exception(ex);
            }
            StreamWriter wr = null;
            try
            {
                //extra logging
                //write custom netstat2 like on
                try
                {
                    // Each file name ends in a twelve-digit stamp with two digits each for year,
                    // month, day, hour, minute and second.
                    wr = new StreamWriter(Path.Combine(logDir, string.Format("sollavexCustomNetStat_{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))));
                    WriteCustomNetStatInfo(wr);
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while writing the custom net stat");
                    Log.Exception(ex);
                }
            }
            finally
            {
                // The finally closes the writer even when writing throws, which flushes whatever
                // was written. Resetting wr to null afterwards means that, in a later section
                // whose StreamWriter constructor throws, the finally does not close this writer a
                // second time.
                if (wr != null)
                    wr.Close();
            }
            wr = null;
            try
            {
                try
                {
                    wr = new StreamWriter(Path.Combine(logDir, string.Format("sollavexSystemNetStat_{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))));
                    // GetInfo runs the tool and returns its whole standard output, which is
                    // written to the file unchanged.
                    wr.Write(GetInfo("netstat", "-ano"));
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while writing the system net stat");
                    Log.Exception(ex);
                }
            }
            finally
            {
                if (wr != null)
                    wr.Close();
            }
            wr = null;
            //ipconfig
            try
            {
                try
                {
                    wr = new StreamWriter(Path.Combine(logDir, string.Format("sollavexIPConfig_{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))));
                    wr.Write(GetInfo("ipconfig", "/all"));
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while writing the system net stat");
                    Log.Exception(ex);
                }
            }
            finally
            {
                if (wr != null)
                    wr.Close();
            }
            wr = null;
            //route print
            try
            {
                try
                {
                    wr = new StreamWriter(Path.Combine(logDir, string.Format("sollavexRoutePrint_{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))));
                    wr.Write(GetInfo("route", "print"));
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while writing the system net stat");
                    Log.Exception(ex);
                }
            }
            finally
            {
                if (wr != null)
                    wr.Close();
            }
            wr = null;

            //get running processed
            try
            {
                try
                {
                    wr = new StreamWriter(Path.Combine(logDir, string.Format("sollavexRunningProcesses_{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))));
                    wr.WriteLine("Running Processes");
                    wr.WriteLine();
                    wr.WriteLine("  Process Name                        Window Title                       ID    Ses ID     Thread Count  Virtual Mem Size   Working Set Start Time              HandleCount   Base Priority");

                    // GetProcesses returns a snapshot. A process can exit or refuse access while
                    // it is being read, so each one is guarded separately.
                    System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcesses();
                    string procName = string.Empty;
                    DateTime start;
                    foreach (System.Diagnostics.Process p in ps)
                    {
                        try
                        {
                            try
                            {
                                // StartTime can throw for processes this account cannot open;
                                // DateTime.MinValue is printed for them instead of dropping the
                                // row.
                                start = p.StartTime;
                            }
                            catch
                            {
                                start = DateTime.MinValue;
                            }
                            procName = p.ProcessName;
                            // The Idle entry is left out of the table.
                            if (procName.ToLowerInvariant().Equals("idle"))
                                continue;
                            wr.WriteLine("  {0,-34}{1, -37}{2, -6}{3, -11}{4, -14}{5, -19}{6, -12}{7, -24}{8, -14}{9}",
                            p.ProcessName,
                            p.MainWindowTitle,
                            p.Id,
                            p.SessionId,
                            p.Threads.Count,
                            p.VirtualMemorySize64,
                            p.WorkingSet64,
                            start.ToString(),
                            p.HandleCount,
                            p.BasePriority
                            );
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("An error occurred while writing infos about one process: {0}", procName));
                            Log.Exception(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while writing infos about one processex");
                    Log.Exception(ex);
                }
            }
            finally
            {
                if (wr != null)
                    wr.Close();
            }

            return logDir;
        }
        /// <summary>
        /// Starts cmd without a shell or a window and reads standard output as ASCII until the
        /// stream closes, then disposes the Process object. Standard error is not redirected. An
        /// exception from Start, such as a missing tool, reaches the caller's catch.
        /// </summary>
        static string GetInfo(string cmd, string args)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = cmd;
            p.StartInfo.Arguments = args;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.StandardOutputEncoding = Encoding.ASCII;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.Dispose();
            return output;
        }
    }
    /// <summary>
    /// Holds one TCP connection for the netstat table. It is built either from a native row, which
    /// carries the owning PID, or from .NET endpoints with the PID set to -1.
    /// </summary>
    public class TcpRow
    {
        IPEndPoint localEndPoint;
        IPEndPoint remoteEndPoint;
        TcpState state;
        int processId;

        public TcpRow(IpHelper.TcpRow tcpRow)
        {
            this.state = tcpRow.state;
            this.processId = tcpRow.owningPid;

            // The port field's four bytes are combined so that the first two form the low 16 bits,
            // with the first byte high. For example, bytes 0x01,0xBB,0,0 give (1<<8)+0xBB = 443.
            // The last two bytes land in the high 16 bits.
            int localPort = (tcpRow.localPort1 << 8) + tcpRow.localPort2 +
                   (tcpRow.localPort3 << 24) + (tcpRow.localPort4 << 16);
            // The native address is passed to IPEndPoint as a long without reordering its bytes.
            long localAddress = tcpRow.localAddr;
            this.localEndPoint = new IPEndPoint(localAddress, localPort);

            int remotePort = (tcpRow.remotePort1 << 8) + tcpRow.remotePort2 +
                   (tcpRow.remotePort3 << 24) + (tcpRow.remotePort4 << 16);
            long remoteAddress = tcpRow.remoteAddr;
            this.remoteEndPoint = new IPEndPoint(remoteAddress, remotePort);
        }

        public TcpRow(IPEndPoint localEndPoint, IPEndPoint remEndPoint, TcpState state)
        {
            this.localEndPoint = localEndPoint;
            this.remoteEndPoint = remEndPoint;
            this.state = state;
            // -1 marks a row with no known owning process.
            this.processId = -1;
        }

        public IPEndPoint LocalEndPoint
        {
            get { return this.localEndPoint; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return this.remoteEndPoint; }
        }

        public TcpState State
        {
            get { return this.state; }

        }
        public int ProcessId
        {
            get { return processId; }
        }
    }
    /// <summary>
    /// Holds one UDP endpoint and its owning PID. The parameterless constructor and setters are
    /// used when parsing the native buffer. The endpoint constructor, used by the .NET fallback,
    /// sets the PID to -1.
    /// </summary>
    public class UdpRow
    {
        IPEndPoint localEndPoint;
        int processId;
        public UdpRow() { }
        public UdpRow(IPEndPoint endPoint)
        {
            localEndPoint = endPoint;
            processId = -1;
        }
        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
            set { localEndPoint = value; }
        }
        public int ProcessId
        {
            get { return processId; }
            set { processId = value; }
        }
    }
    public static class ManagedIpHelper
    {
        /// <summary>
        /// Calls the native function twice: first with no buffer so it reports the needed size in
        /// iBytes, then with a buffer of that size. The table starts with a row count, followed by
        /// fixed-size rows read in sequence. The unmanaged buffer is freed in the finally block.
        /// Any exception falls back to GetActiveTcpConnections. If the sizing call itself reports
        /// success, no rows are read and null is returned.
        /// </summary>
        public static List<TcpRow> GetExtendedTcpTable()
        {
            try
            {
                List<TcpRow> tTable = null;
                IntPtr buffer = IntPtr.Zero;
                int iBytes = 0;
                try
                {
                    if (IpHelper.UINT_NO_ERROR != IpHelper.GetExtendedTcpTable(IntPtr.Zero, ref iBytes, true, IpHelper.AfInet, IpHelper.TcpTableType.OwnerPidAll))
                    {
                        tTable = new List<TcpRow>();
                        buffer = Marshal.AllocHGlobal(iBytes);
                        if (IpHelper.UINT_NO_ERROR ==
                            IpHelper.GetExtendedTcpTable(buffer, ref iBytes, true, IpHelper.AfInet,
                            IpHelper.TcpTableType.OwnerPidAll))
                        {
                            IpHelper.TcpTable tableTmp =
                                (IpHelper.TcpTable)Marshal.PtrToStructure(buffer, typeof(IpHelper.TcpTable));
                            // Skips past the count field so that rowPtr points at the first row;
                            // each loop step then advances by one row's marshalled size.
                            IntPtr rowPtr = (IntPtr)((long)buffer + Marshal.SizeOf(tableTmp.length));

                            for (int i = 0; i < tableTmp.length; ++i)
                            {
                                tTable.Add(new TcpRow((IpHelper.TcpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.TcpRow))));
                                rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(typeof(IpHelper.TcpRow)));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("An error occurred while optaining the tcp table using win api");
                    Log.Exception(ex);
                    //Tcp table could not be determined using win API, use .NET API instead
                    return GetActiveTcpConnections();
                }
                finally
                {
                    if (buffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(buffer);

                }
                return tTable;
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while optaining the tcp table using win api");
                Log.Exception(ex);
            }
            return GetActiveTcpConnections();
        }
        /// <summary>
        /// Connection info from .NET has no PID, so every row gets -1. Returns null only if the
        /// .NET call throws.
        /// </summary>
        static List<TcpRow> GetActiveTcpConnections()
        {
            List<TcpRow> tTable = new List<TcpRow>();
            try
            {
                IPGlobalProperties ipProps = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] tInfos = ipProps.GetActiveTcpConnections();
                foreach (TcpConnectionInformation aInfo in tInfos)
                    tTable.Add(new TcpRow(aInfo.LocalEndPoint, aInfo.RemoteEndPoint, aInfo.State));
                return tTable;
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while getting the local tcp connections using .Net Api");
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Tries a 20000-byte buffer first. On a nonzero result it allocates a buffer of the size
        /// the call reported and tries once more, returning null if that also fails. After a 4-byte
        /// row count, each row takes 12 bytes for address, port and PID; with a count of 2, the
        /// rows start at offsets 4 and 16. An exception while parsing falls back to GetUdpConnsNet.
        /// </summary>
        public static List<UdpRow> GetUdpConnections()
        {
            ushort UINT_NO_ERROR = 0;
            int bufferSize = 20000;
            byte[] buffer = new byte[bufferSize];
            List<UdpRow> listRet = new List<UdpRow>();

            try
            {

                int ret = IpHelper.GetExtendedUdpTable(buffer, out bufferSize, true, IpHelper.AfInet,
                    IpHelper.UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID);
                if (ret != UINT_NO_ERROR)
                {
                    buffer = new byte[bufferSize];
                    ret = IpHelper.GetExtendedUdpTable(buffer, out bufferSize, true, IpHelper.AfInet,
                        IpHelper.UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID);
                    if (ret != UINT_NO_ERROR)
                        return null;
                }

                int nOffset = 0;
                // BitConverter reads the count in the machine's byte order.
                int rowNums = BitConverter.ToInt32(buffer, nOffset);
                nOffset += 4;

                for (int i = 0; i < rowNums; i++)
                {
                    UdpRow row = new UdpRow();
                    row.LocalEndPoint = BufferToIPEndPoint(buffer, ref nOffset, false);
                    row.ProcessId = BufferToInt(buffer, ref nOffset);
                    listRet.Add(row);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while getting the udp local connections using win api");
                Log.Exception(ex);
                return GetUdpConnsNet();
            }

            return listRet;
        }
        /// <summary>
        /// Listeners from IPGlobalProperties have no PID, so each row keeps -1. Returns null on
        /// failure.
        /// </summary>
        static List<UdpRow> GetUdpConnsNet()
        {
            List<UdpRow> ret = new List<UdpRow>();
            try
            {
                IPGlobalProperties ipProp = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                System.Net.IPEndPoint[] udpRows = ipProp.GetActiveUdpListeners();
                foreach (System.Net.IPEndPoint p in udpRows)
                {
                    ret.Add(new UdpRow(p));
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while getting the local UDP connections using .Net Api");
                Log.Exception(ex);
                return null;
            }
            return ret;
        }
        /// <summary>
        /// Reads a 4-byte address, then a 4-byte port, and always advances nOffset by 8. The
        /// address bytes are joined with the first byte lowest and masked to 32 bits, which keeps
        /// the long non-negative. The port uses the same byte order as TcpRow, so 0x00,0x35,0,0
        /// gives 53. With IsRemote set and a zero address, the port is forced to 0; the UDP reader
        /// passes false.
        /// </summary>
        static System.Net.IPEndPoint BufferToIPEndPoint(byte[] buffer, ref int nOffset, bool IsRemote)
        {
            long ip = ((long)buffer[nOffset + 3] << 24 | (long)buffer[nOffset + 2] << 16 |
                (long)buffer[nOffset + 1] << 8 | (long)buffer[nOffset]) & 0xFFFFFFFF;
            nOffset += 4;
            int port = 0;
            port = (IsRemote && ip == 0) ? 0 : (buffer[nOffset] << 8) + buffer[nOffset + 1] + (buffer[nOffset + 2] << 24) +
                (buffer[nOffset + 3] << 16);
            nOffset += 4;

            System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(ip, port);
            return endPoint;
        }
        /// <summary>
        /// Reads a little-endian 32-bit integer, so bytes 0x10,0x27,0,0 give 10000, and advances
        /// nOffset by 4.
        /// </summary>
        static int BufferToInt(byte[] buffer, ref int nOffset)
        {
            int value = buffer[nOffset] + (buffer[nOffset + 1] << 8) + (buffer[nOffset + 2] << 16) + (buffer[nOffset + 3] << 24);
            nOffset += 4;
            return value;
        }
    }
}
