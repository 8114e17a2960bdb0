/*
 * Reads the machine's network hardware address and returns it as a 64-bit integer, choosing a
 * method from the OS version string. On Windows it queries WMI adapter configurations and takes
 * the MacAddress of the first IP-enabled adapter. On Unix it runs a shell pipeline over ifconfig
 * for eth0 that writes the address to a temporary file, then reads that file back. Both paths drop
 * the colons and leading zeros and parse the rest as hexadecimal, and any other OS string throws.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;

namespace RenbeBex
{
    public class SystemFeatures
    {
        /// The host OS.
        public string OSystem = System.Environment.OSVersion.ToString();

        /// Default constructor.
        public SystemFeatures()
        {
        }

        /// Gets the Ethernet physical address of the machine.
        public ulong GetPhysicalAddress()
        {
            // OSystem holds Environment.OSVersion.ToString(), whose text begins with "Microsoft
            // Windows" or "Unix" on those platforms, so the prefix picks the branch.
            if(OSystem.StartsWith("Microsoft Windows"))
            {
                ManagementClass mc = new ManagementClass
                (
                    "Win32_NetworkAdapterConfiguration"
                );
                ManagementObjectCollection moc = mc.GetInstances();
                String MacAddress = null;
                // The first IP-enabled adapter's address is kept, and the loop stops at the next
                // IP-enabled one.
                foreach(ManagementObject mo in moc)
                {
                    if((bool) mo["IPEnabled"])
                    {
                        if(MacAddress == null)
                             MacAddress = mo["MacAddress"].ToString();
                        else break;
                    }
                    mo.Dispose();
                }

                // Example: "00:1A:2B:3C:4D:5E" splits into six octets, joins to "001A2B3C4D5E",
                // loses its leading zeros to "1A2B3C4D5E", and parses as 0x1A2B3C4D5E.
                String[] MacArr = MacAddress.Split(':');
                // Reset to null so the += concatenation below starts from nothing; null plus a
                // string yields the string.
                MacAddress = null;
                foreach (String Octet in MacArr) {MacAddress += Octet;}
                MacAddress = MacAddress.TrimStart('0');
                return (Convert.ToUInt64(MacAddress, 16));
            }

            else if (OSystem.StartsWith("Unix"))
            {
                // Create temporal file.
                String FileTemp = System.IO.Path.GetTempFileName();

                // Get the physical id.
                String MacAddress = null;

                // Execute the ifconfig program and find the eth0 device.
                Process p = new Process();
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = "/bin/sh";
                // grep accepts both the "HWaddr" and "ether " styles of ifconfig output, sed keeps
                // only the colon-separated hex pairs (group 2), and the shell redirect writes that
                // line to FileTemp.
                p.StartInfo.Arguments = "-c \"/sbin/ifconfig eth0 | grep -i -E 'HWaddr|ether ' | sed -r 's/(.*)? ((([0-9A-Fa-f][0-9A-Fa-f]:)+)[0-9A-Fa-f][0-9A-Fa-f])(.*)/\\2/' > " + FileTemp + "\"";
                p.Start();
                // Get the program result
                p.WaitForExit();

                // Read the result.
                FileStream FileOut = File.OpenRead(FileTemp);
                // One byte less than the file length is read, which leaves out the final byte that
                // ends the written line.
                long FileLength = FileOut.Length - 1;
                for (int X = 0; X < FileLength; X ++)
                {
                    char Octet = (char) FileOut.ReadByte();
                    // Colons are skipped so the remaining digits parse as one hex number, as in
                    // the Windows branch.
                    if(Octet != ':')
                        MacAddress += Octet;
                }
                FileOut.Close();

                // Delete the temporal file.
                File.Delete(FileTemp);
                MacAddress = MacAddress.TrimStart('0');
                return (Convert.ToUInt64(MacAddress, 16));
            }
            else
            {
                // Any platform whose version string matches neither prefix gets no address.
                throw new Exception("Unknown OS type");
            }
        }
    }
}
