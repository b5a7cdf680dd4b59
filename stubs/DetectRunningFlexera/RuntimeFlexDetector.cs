// Replacement for the outside library DetectRunningFlexera, which no package registry serves.
// It holds only what the setup's bootstrapper application calls: a scan of this machine's
// processes for those that use the licensing subsystem installed in a given folder. It needs
// Windows (process modules, WMI, the TCP table); elsewhere what it cannot read goes to lastError.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DetectRunningFlexera
{
    /// <summary>
    /// A process of this machine that uses the licensing subsystem.
    /// </summary>
    public class FlexeraProcessInfo
    {
        /// <summary>File name of the executable, e.g. "lmgrd.exe".</summary>
        public string ProcessName { get; set; }
        public uint ProcessId { get; set; }
        public string ProcessPath { get; set; }
        /// <summary>The executable itself lies in the licensing folder, so the process is part of CLM.</summary>
        public bool IsCLM { get; set; }
        /// <summary>The process is a license server (lmgrd.exe or LGS.exe).</summary>
        public bool ServerType { get; set; }
        /// <summary>AnalyzeLocalSystem reads this machine only, so it never sets this.</summary>
        public bool IsRemoteProcess { get; set; }
        public bool IsWindowsService { get; set; }
        /// <summary>Name of the first service that the process's service depends on, or empty.</summary>
        public string ServiceDependOn { get; set; }
        /// <summary>The TCP port the process listens on, else the local listening port it is connected to; 0 if none.</summary>
        public int Port { get; set; }
    }

    public static class RuntimeFlexDetector
    {
        private static readonly string[] ServerNames = { "lmgrd.exe", "LGS.exe" };

        /// <summary>
        /// Lists the processes whose executable or one of whose loaded modules lies under folder.
        /// Every process, service or table that cannot be read is described in lastError.
        /// </summary>
        public static List<FlexeraProcessInfo> AnalyzeLocalSystem(string folder, ref string lastError)
        {
            var errors = new List<string>();
            var result = new List<FlexeraProcessInfo>();
            var root = folder.TrimEnd('\\', '/') + "\\";

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var path = process.MainModule.FileName;
                    var modules = process.Modules.Cast<ProcessModule>().Select(m => m.FileName);
                    if (!IsUnder(path, root) && !modules.Any(m => IsUnder(m, root)))
                    {
                        continue;
                    }

                    var name = Path.GetFileName(path);
                    result.Add(new FlexeraProcessInfo
                    {
                        ProcessName = name,
                        ProcessId = (uint)process.Id,
                        ProcessPath = path,
                        IsCLM = IsUnder(path, root),
                        ServerType = ServerNames.Contains(name, StringComparer.OrdinalIgnoreCase),
                        ServiceDependOn = string.Empty
                    });
                }
                catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is NotSupportedException)
                {
                    errors.Add(string.Format("pid {0}: {1}", process.Id, e.Message));
                }
            }

            AddServices(result, errors);
            AddPorts(result, errors);

            lastError = string.Join("; ", errors);
            return result;
        }

        private static bool IsUnder(string path, string root)
        {
            return path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void AddServices(List<FlexeraProcessInfo> processes, List<string> errors)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, ProcessId FROM Win32_Service WHERE ProcessId <> 0"))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        var process = processes.FirstOrDefault(p => p.ProcessId == (uint)service["ProcessId"]);
                        if (process == null)
                        {
                            continue;
                        }

                        process.IsWindowsService = true;
                        using (var controller = new ServiceController((string)service["Name"]))
                        {
                            process.ServiceDependOn = controller.ServicesDependedOn.Select(s => s.ServiceName).FirstOrDefault() ?? string.Empty;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errors.Add("services: " + e.Message);
            }
        }

        private static void AddPorts(List<FlexeraProcessInfo> processes, List<string> errors)
        {
            List<TcpRow> rows;
            try
            {
                rows = ReadTcpTable();
            }
            catch (Exception e)
            {
                errors.Add("TCP table: " + e.Message);
                return;
            }

            var listening = rows.Where(r => r.State == TcpStateListen).ToList();
            foreach (var process in processes)
            {
                var own = rows.Where(r => r.ProcessId == process.ProcessId).ToList();
                var listen = own.FirstOrDefault(r => r.State == TcpStateListen);
                var client = own.FirstOrDefault(r => r.State == TcpStateEstablished && listening.Any(l => l.LocalPort == r.RemotePort));
                process.Port = listen != null ? listen.LocalPort : client != null ? client.RemotePort : 0;
            }
        }

        #region TCP table of IP helper

        private const int TcpStateListen = 2;
        private const int TcpStateEstablished = 5;
        private const int AfInet = 2;
        private const int TcpTableOwnerPidAll = 5;
        private const int RowSize = 24;

        private class TcpRow
        {
            public int State;
            public int LocalPort;
            public int RemotePort;
            public uint ProcessId;
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int ipVersion, int tableClass, uint reserved);

        private static List<TcpRow> ReadTcpTable()
        {
            var size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var error = GetExtendedTcpTable(buffer, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
                if (error != 0)
                {
                    throw new Win32Exception((int)error);
                }

                // MIB_TCPTABLE_OWNER_PID: the row count, then rows of state, local address, local
                // port, remote address, remote port and owning process id; ports in network order.
                var rows = new List<TcpRow>();
                var count = Marshal.ReadInt32(buffer);
                for (var i = 0; i < count; i++)
                {
                    var row = buffer + 4 + i * RowSize;
                    rows.Add(new TcpRow
                    {
                        State = Marshal.ReadInt32(row),
                        LocalPort = (ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row + 8)),
                        RemotePort = (ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row + 16)),
                        ProcessId = (uint)Marshal.ReadInt32(row + 20)
                    });
                }
                return rows;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion
    }
}
