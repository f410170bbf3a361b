/*
 * Defines the contract for a J2534 pass-through device, the message type it reads, and a lookup of
 * installed J2534 drivers in the Windows registry. Installed scans HKLM under the
 * PassThruSupport.04.04 key and falls back to the Wow6432Node view only when the first scan finds
 * nothing, then sorts entries by subkey name ignoring case. Each subkey becomes an entry with its
 * Name, Vendor, FunctionLibrary path and DWORD values; registry errors are swallowed, giving an
 * empty or partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace EdiabasLib
{
    /// <summary>
    /// PassThru-устройство J2534 (реализует J2534Device, использует J2534ElmLink)
    /// </summary>
    interface IPassThru
    {
        /// <summary>
        /// Calls that can fail report it through a bool or int result together with an out error
        /// text.
        /// </summary>
        bool Open(out string err);
        void Close();
        bool Connect(uint protocolId, uint flags, uint baud, out uint channel, out string err);
        void Disconnect(uint channel);
        int StartMsgFilter(uint channel, uint filterType, byte[] mask, byte[] pattern, byte[] flowCtl, uint txFlags, out string err);
        void ClearMsgFilters(uint channel);
        void ClearRxBuffer(uint channel);
        bool Write(uint channel, byte[] data, uint txFlags, int timeoutMs, out string err);
        List<PtMsg> Read(uint channel, int maxMsgs, int timeoutMs);
        bool SetConfig(uint channel, uint param, uint value, out string err);
        double ReadVBatt();
        string ReadVersion();
        bool SupportsProtocol(uint protocolId);
    }

    /// <summary>
    /// Message record returned by Read; the numeric fields carry raw J2534 protocol, status and
    /// flag values.
    /// </summary>
    class PtMsg
    {
        public uint ProtocolId;
        public uint RxStatus;
        public uint TxFlags;
        public byte[] Data;
    }
    /// <summary>
    /// Реестр J2534: где какая DLL описана
    /// </summary>
    class J2534Entry
    {
        public string Key;
        public string Name;
        public string Vendor;

        public string Dll;

        /// <summary>
        /// Holds only the subkey's DWORD values, keyed case-insensitively; string values such as
        /// Name or FunctionLibrary never appear here.
        /// </summary>
        public Dictionary<string, int> Flags;
    }

    static class J2534Registry
    {
        private const string PATH = "SOFTWARE\\PassThruSupport.04.04";
        private const string PATH_WOW = "SOFTWARE\\Wow6432Node\\PassThruSupport.04.04";

        public static List<J2534Entry> Installed()
        {
            List<J2534Entry> list = new List<J2534Entry>();
            Scan(PATH, list);
            // The 32-bit view is read only when the native view yields no entry at all, so if both
            // hold drivers only the native ones are returned.
            if (list.Count == 0)
                Scan(PATH_WOW, list);
            list.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        private static void Scan(string path, List<J2534Entry> res)
        {
            // Any failure opening or enumerating the key ends the scan quietly, leaving res with
            // whatever entries were added before.
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (root == null)
                        return;
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        J2534Entry entry = ReadEntry(root, sub);
                        if (entry != null)
                            res.Add(entry);
                    }
                }
            }
            catch
            {
            }
        }

        private static J2534Entry ReadEntry(RegistryKey root, string sub)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(sub))
                {
                    if (key == null)
                        return null;
                    J2534Entry entry = new J2534Entry();
                    entry.Key = sub;
                    entry.Name = key.GetValue("Name") as string;
                    entry.Vendor = key.GetValue("Vendor") as string;
                    entry.Dll = key.GetValue("FunctionLibrary") as string;
                    entry.Flags = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (string valueName in key.GetValueNames())
                    {
                        try
                        {
                            // Non-DWORD values are skipped, so a string or binary value never
                            // reaches Flags.
                            if (key.GetValueKind(valueName) != RegistryValueKind.DWord)
                                continue;
                            object value = key.GetValue(valueName);
                            if (value is int)
                                entry.Flags[valueName] = (int)value;
                        }
                        catch
                        {
                        }
                    }
                    // Without a Name value the subkey name is shown instead.
                    if (string.IsNullOrEmpty(entry.Name))
                        entry.Name = sub;
                    // An entry without a FunctionLibrary path cannot be loaded, so it is dropped
                    // here by returning null.
                    return string.IsNullOrEmpty(entry.Dll) ? null : entry;
                }
            }
            catch
            {
                // A failure on one subkey returns null, which Scan skips, so the remaining subkeys
                // are still read.
                return null;
            }
        }
    }
}
