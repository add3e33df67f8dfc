/*
 * Scans the serial ports listed in the registry, queries each port whose device ID has a known
 * prefix, and keeps only ports whose firmware reply starts with a known two-letter tag. Every
 * command method builds a short byte array and passes it through WriteTo_CDA or WriteTo_CDABytes
 * to ReadCOM. ReadCOM opens the port at the given baud rate, writes the bytes, waits, reads
 * whatever has arrived and closes the port again, so no port stays open between calls. The public
 * command methods catch all exceptions and return an empty string, -1 or nothing instead.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;

namespace ALBEVAN
{
    class CDA
    {
        /// <summary>
        /// Returns an empty list when the SERIALCOMM key is absent. Each value name is split on
        /// backslashes and its third segment becomes the ID, e.g. \Device\VCP0 gives ID VCP0. The
        /// value's data becomes the port name, such as COM3.
        /// </summary>
        public static List<CDAInfo> FindAllCDA()
        {
            List<CDAInfo> list = new List<CDAInfo>();

            RegistryKey SerialCommKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (SerialCommKey == null)
            {
                return list;
            }
            foreach (string value in SerialCommKey.GetValueNames())
            {
                CDAInfo info = new CDAInfo();
                string[] tmp = value.Split(new char[] { '\\' });
                info.Regkey = value;
                info.ID = tmp[2];
                info.PortName = SerialCommKey.GetValue(value).ToString();
                info.Version = "";
                // The ID prefixes are tested independently. A port that matches none keeps Version
                // empty and Project null, so the length check below drops it without any serial
                // traffic.
                if (info.ID.IndexOf("VCP") == 0)
                {
                    info.Type = "FTDI";
                    info.Version = GetFirmware(info.PortName);
                    info.Project = GetProject(info.PortName);
                }
                if (info.ID.IndexOf("Prolific") == 0)
                {
                    info.Type = "Prolific";
                    info.Version = GetFirmware(info.PortName);
                    info.Project = GetProject(info.PortName);
                }

                if (info.ID.IndexOf("USBSER") == 0)
                {
                    info.Type = "Nuvoton";
                    info.Version = GetFirmware(info.PortName);
                    info.Project = GetProject(info.PortName);
                }
                // Only devices whose firmware reply begins with one of these six two-character
                // tags are returned. A reply shorter than two characters, including no reply at
                // all, excludes the port.
                if (info.Version.Length >= 2)
                {
                    string tag = info.Version.Substring(0, 2);
                    if (tag == "F0" ||
                        tag == "D0" ||
                        tag == "JE" ||
                        tag == "SP" ||
                        tag == "AY" ||
                        tag == "PA")
                    {
                        list.Add(info);
                    }
                }
            }
            SerialCommKey.Close();
            return list;
        }

        /// <summary>
        /// Sends the three-byte query and removes every CR and LF from the reply, so a reply spread
        /// over several lines is joined into one string. Returns an empty string when there is no
        /// reply or an exception occurs.
        /// </summary>
        public static string GetFirmware(string Port)
        {
            byte[] cFirmware = { 29, 65, 0x30 };
            string Firmware = "";
            try
            {
                Firmware = WriteTo_CDA(Port, 115200, cFirmware);
                if (Firmware.Length > 0)
                {
                    Firmware = Firmware.Replace("\n", "");
                    Firmware = Firmware.Replace("\r", "");
                }
            }
            catch
            {
                ;
            }
            return Firmware;
        }

        /// <summary>
        /// Works like GetFirmware with a different last command byte. FindAllCDA stores the result
        /// as Project without checking it.
        /// </summary>
        public static string GetProject(string Port)
        {
            byte[] cCMD = { 29, 65, 0x37 };
            string Project = "";

            try
            {
                Project = WriteTo_CDA(Port, 115200, cCMD);
                if (Project.Length > 0)
                {
                    Project = Project.Replace("\n", "");
                    Project = Project.Replace("\r", "");
                }
            }
            catch
            {
                ;
            }
            return Project;
        }

        /// <summary>
        /// Returns the first reply byte as a value from 0 to 255, or -1 when nothing was read or an
        /// exception occurred. Any further reply bytes are ignored.
        /// </summary>
        public static int GetStatus(string Port)
        {
            byte[] cCMD = { 29, 114, 2 };
            try
            {
                int[] v = WriteTo_CDABytes(Port, 115200, cCMD);
                if (v != null)
                {
                    return v[0];
                }
            }
            catch
            {
                ;
            }
            return -1;
        }

        /// <summary>
        /// Caps OpenTime at 250 and writes it into byte 3 of the command, so 300 is sent as 250. A
        /// negative value makes Convert.ToByte throw; the catch swallows it and nothing is sent.
        /// Any reply is read and discarded. The other FireDrawer methods differ only in byte 2 of
        /// the command.
        /// </summary>
        public static void FireDrawer1(string Port, int OpenTime)
        {
            byte[] cCMD = { 27, 112, 0, 127, 125 };
            try
            {
                if (OpenTime > 250)
                {
                    OpenTime = 250;
                }
                cCMD[3] = Convert.ToByte(OpenTime);
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }

        }

        public static void FireDrawer30(string Port, int OpenTime)
        {
            byte[] cCMD = { 27, 112, 48, 127, 125 };
            try
            {
                if (OpenTime > 250)
                {
                    OpenTime = 250;
                }
                cCMD[3] = Convert.ToByte(OpenTime);
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }

        }

        public static void FireDrawer2(string Port, int OpenTime)
        {
            byte[] cCMD = { 27, 112, 1, 127, 125 };
            try
            {
                if (OpenTime > 250)
                {
                    OpenTime = 250;
                }
                cCMD[3] = Convert.ToByte(OpenTime);
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }

        }

        public static void FireDrawer31(string Port, int OpenTime)
        {
            byte[] cCMD = { 27, 112, 49, 127, 125 };
            try
            {
                if (OpenTime > 250)
                {
                    OpenTime = 250;
                }
                cCMD[3] = Convert.ToByte(OpenTime);
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }
        }

        /// <summary>
        /// Sends the three-byte command ending in 1, where ASBOFF sends the same command ending in
        /// 0. The reply is ignored.
        /// </summary>
        public static void ASBON(string Port)
        {
            byte[] cCMD = { 29, 97, 1 };
            try
            {
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }

        }

        public static void ASBOFF(string Port)
        {
            byte[] cCMD = { 29, 97, 0 };
            try
            {
                WriteTo_CDA(Port, 115200, cCMD);
            }
            catch
            {
                ;
            }

        }

        /// <summary>
        /// Turns each received byte into the char with the same code, so values 0 to 255 map
        /// one-to-one to characters. Returns an empty string when ReadCOM returns null.
        /// </summary>
        public static string WriteTo_CDA(string Port, int Baud, byte[] cmd)
        {
            string data = "";
            int[] buf = ReadCOM(Port, Baud, cmd);
            if (buf != null)
            {
                for (int i = 0; i < buf.Length; i++)
                {
                    data += ((char)buf[i]).ToString();
                }
            }
            return data;
        }

        public static int[] WriteTo_CDABytes(string Port, int Baud, byte[] cmd)
        {
            return ReadCOM(Port, Baud, cmd);
        }

        /// <summary>
        /// Opens the port anew for every command, using 8 data bits, no parity and one stop bit at
        /// the given baud rate.
        /// </summary>
        public static int[] ReadCOM(string PortName, int BaudRate, byte[] cmd)
        {
            SerialPort mSerialPort = new SerialPort();
            try
            {
                mSerialPort.PortName = PortName;
                mSerialPort.BaudRate = BaudRate;
                mSerialPort.Parity = Parity.None;
                mSerialPort.DataBits = 8;
                mSerialPort.StopBits = StopBits.One;
                mSerialPort.ReadTimeout = 200;
                mSerialPort.Open();
                mSerialPort.Write(cmd, 0, cmd.Length);
                // Gives the device 100 ms to answer. Only the bytes already buffered when
                // BytesToRead is sampled are read; bytes that arrive later are not returned.
                Thread.Sleep(100);

                int n = mSerialPort.BytesToRead;
                // With no reply, n is 0 and the method falls through to return null. This is the
                // same result as an exception, for example when the port is missing or already in
                // use.
                if (n > 0)
                {
                    int[] buf = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        buf[i] = mSerialPort.ReadByte();
                    }
                    mSerialPort.Close();
                    return buf;
                }
            }
            catch
            {
                ;
            }
            mSerialPort.Close();

            return null;
        }
    }
}
