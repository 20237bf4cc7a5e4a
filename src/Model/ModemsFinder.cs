/*
 * Finds USB modems by querying WMI for Plug and Play devices of one setup class, grouping them by
 * a key cut from each DeviceID, and picking the command and audio ports in each group from the COM
 * name in each caption. Ports are recognised by matching caption prefixes against a small table of
 * known modems, which also supplies the audio codec; a modem is returned only when both of its
 * ports in one group matched that table. CheckConnection repeats a narrower query with the same
 * class filter to tell whether one port is still present. USBModem carries a result and
 * USBModemInfo carries one table entry.
 */
namespace FenbeLio.Model
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using FenbeLio.Tools;

    internal static class ModemsFinder
    {
        /// <summary>
        /// Each entry holds a display name, the caption prefix of the command port, the caption
        /// prefix of the audio port, and the audio codec. Entries are tried in order, and the first
        /// prefix that matches a device wins.
        /// </summary>
        private static readonly List<USBModemInfo> USBModemInfos = new List<USBModemInfo>()
        {
            new USBModemInfo("HUAWEI Mobile Connect - 3G Modem", "HUAWEI Mobile Connect - 3G PC UI Interface", "HUAWEI Mobile Connect - 3G Application Interface", Codec.Signed_16_bit_PCM),
            new USBModemInfo("Qualcomm USB Modem 6000", "Qualcomm Command Control Port", "Qualcomm Voice Device Port", Codec.Signed_16_bit_PCM),
            new USBModemInfo("USB Modem", "USB Modem Application Interface", "USB Modem NEMA Port", Codec.U_Law),
        };

        public static List<USBModem> FindModems()
        {
            var foundModems = new List<USBModem>();

            var groups = new Dictionary<string, List<ManagementObject>>();


            // CheckConnection uses the same class filter, so both see the same set of devices.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                Debug.WriteLine("Getting modems...");

                var sw = Stopwatch.StartNew();
                var collection = searcher.Get();
                sw.Stop();

                Debug.WriteLine(collection.Count);
                Debug.WriteLine("Get modems time: " + sw.ElapsedMilliseconds + " ms");

                foreach (ManagementObject listitem in collection)
                {
                    try
                    {
                        string deviceId = listitem["DeviceID"].ToString();
                        Log.Info("DeviceID: " + deviceId);
                        Log.Info("Caption: " + listitem["Caption"].ToString());

                        // The group key is the text between the first & at or after index 28 and
                        // the next &; devices without both are skipped. Devices that share a key
                        // are treated as one modem.
                        int i = deviceId.IndexOf('&', 28);
                        if (i == -1)
                        {
                            continue;
                        }
                        i++;

                        int i1 = deviceId.IndexOf('&', i);
                        if (i1 == -1)
                        {
                            continue;
                        }

                        string groupKey = deviceId.Substring(i, i1 - i);

                        if (!groups.ContainsKey(groupKey))
                        {
                            groups.Add(groupKey, new List<ManagementObject>());
                        }

                        groups[groupKey].Add(listitem);
                    }
                    catch
                    {

                    }
                }

                collection.Dispose();
            }

            string name;

            foreach (var key in groups.Keys)
            {
                name = string.Empty;
                string commandPort = string.Empty;
                string audioPort = string.Empty;
                string commandPortDescr = string.Empty;
                string audioPortDescr = string.Empty;
                bool commandFoundByModemName = false;
                bool audioFoundByModemName = false;
                // Defaults to 16-bit PCM and changes only when the audio port matches a table
                // entry.
                Codec codec = Codec.Signed_16_bit_PCM;

                try
                {
                    foreach (var device in groups[key])
                    {
                        var path = device["DeviceID"].ToString();
                        var caption = device["Caption"].ToString();

                        // The port name is the text inside the last pair of parentheses, for
                        // example COM5 from a caption ending (COM5). Captions without a
                        // well-formed pair are skipped.
                        int ind1 = caption.LastIndexOf('(');

                        if (ind1 == -1)
                        {
                            continue;
                        }

                        ind1++;

                        int ind2 = caption.LastIndexOf(')');

                        if (ind2 == -1)
                        {
                            continue;
                        }

                        if (ind1 > ind2)
                        {
                            continue;
                        }

                        // Within each entry the command prefix is checked before the audio prefix,
                        // and the first match ends the search for this device.
                        foreach (var modem in USBModemInfos)
                        {
                            if (caption.StartsWith(modem.CommandPortName))
                            {
                                commandPort = caption.Substring(ind1, ind2 - ind1);
                                commandPortDescr = modem.ModemName;
                                commandFoundByModemName = true;
                                break;
                            }

                            if (caption.StartsWith(modem.AudioPortName))
                            {
                                audioPort = caption.Substring(ind1, ind2 - ind1);
                                audioPortDescr = modem.ModemName;
                                audioFoundByModemName = true;
                                codec = modem.Codec;
                                break;
                            }
                        }

                        // Falls back to the last character of DeviceID, but only while no device
                        // in this group has matched the table: 2 marks the command port and 1 the
                        // audio port.
                        if (!(commandFoundByModemName || audioFoundByModemName))
                        {
                            if (path[path.Length - 1] == '2')
                            {
                                commandPort = caption.Substring(ind1, ind2 - ind1);
                                commandPortDescr = caption;
                            }
                            else if (path[path.Length - 1] == '1')
                            {
                                audioPort = caption.Substring(ind1, ind2 - ind1);
                                audioPortDescr = caption;
                            }
                        }
                    }

                    // Only groups in which both ports matched the table become modems.
                    if ((commandFoundByModemName && audioFoundByModemName))
                    {
                        if (audioPortDescr == commandPortDescr)
                        {
                            name = audioPortDescr;
                        }
                        else
                        {
                            // Different descriptions are cut to their common leading text; for
                            // example, ABC-1 and ABC-2 give ABC-.
                            int i = 0; 

                            for (; (i < audioPortDescr.Length) && (i < commandPortDescr.Length); i++)
                            {
                                if (audioPortDescr[i] != commandPortDescr[i])
                                {
                                    break;
                                }
                            }

                            name = audioPortDescr.Substring(0, i);
                        }

                        // Names are numbered in the order found, so the first modem becomes #1
                        // followed by its name.
                        name = "#" + (foundModems.Count + 1) + " " + name;
                        foundModems.Add(new USBModem(name, commandPort, audioPort, codec));
                    }
                }
                catch
                {
                }
            }

            return foundModems;
        }

        /// <summary>
        /// True only when exactly one device of the same class has a caption ending in the port
        /// name in parentheses, for example (COM5). Backslashes and single quotes are escaped for
        /// the WQL string literal, and a null name becomes empty.
        /// </summary>
        public static bool CheckConnection(string portName)
        {
            bool res = false;

            string safePortName = (portName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\" AND Caption LIKE '%(" + safePortName + ")'"))
            {
                using (ManagementObjectCollection found = searcher.Get())
                {
                    res = (found.Count == 1);
                }
            }

            return res;
        }
    }

    /// <summary>
    /// ToString returns Name, and GetInfo gives all four fields in one bracketed line.
    /// </summary>
    internal sealed class USBModem
    {
        public USBModem(string name, string commandport, string audioport, Codec codec)
        {
            this.Name = name;
            this.CommandPort = commandport;
            this.AudioPort = audioport;
            this.Codec = codec;
        }

        public string Name { get; private set; }

        public string CommandPort { get; private set; }

        public string AudioPort { get; private set; }

        public Codec Codec { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }

        public string GetInfo()
        {
            return string.Format("[NAME:{0}, CPORT:{1}, APORT:{2}, CODEC:{3}]", this.Name, this.CommandPort, this.AudioPort, this.Codec);
        }
    }

    /// <summary>
    /// One table entry for FindModems: the caption prefixes identify the two ports, and Codec
    /// applies to the audio port.
    /// </summary>
    internal sealed class USBModemInfo
    {
        public USBModemInfo(string modemName, string commandPortName, string audioPortName, Codec codec)
        {
            this.ModemName = modemName;
            this.CommandPortName = commandPortName;
            this.AudioPortName = audioPortName;
            this.Codec = codec;
        }

        public string ModemName { get; private set; }

        public string CommandPortName { get; private set; }

        public string AudioPortName { get; private set; }

        public Codec Codec { get; private set; }
    }
}
