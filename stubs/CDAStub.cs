using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Stubs
{
    /// <summary>
    /// Stand-in for the drawer controller, a device on a serial port; not its firmware. It opens a
    /// pseudo-terminal, lists the slave end under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM as
    /// \Device\&lt;driver name&gt;, as the device's driver does on Windows, and answers what CDA
    /// sends until its standard input ends. Arguments: driver name, firmware text, project text.
    /// </summary>
    class CDAStub
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const string SerialComm = "HARDWARE\\DEVICEMAP\\SERIALCOMM";

        static int master;
        static byte[] firmware, project;
        // Bit 0: drawer 1 open, bit 1: drawer 2 open.
        static int status;
        static bool asb;

        static void Main(string[] args)
        {
            string value = "\\Device\\" + args[0];
            firmware = Encoding.ASCII.GetBytes(args[1] + "\r\n");
            project = Encoding.ASCII.GetBytes(args[2] + "\r\n");
            master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(master);
            unlockpt(master);
            string port = Marshal.PtrToStringAnsi(ptsname(master));
            // Kept open, so the master end reads on while no client has the port open.
            open(port, O_RDWR | O_NOCTTY);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                key.SetValue(value, port);
            }
            Console.WriteLine(port);
            new Thread(Serve) { IsBackground = true }.Start();
            Console.In.ReadToEnd();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialComm))
            {
                key.DeleteValue(value, false);
            }
        }

        static int Next()
        {
            byte[] b = new byte[1];
            while ((long)read(master, b, (IntPtr)1) != 1)
            {
                Thread.Sleep(10);
            }
            return b[0];
        }

        static void Send(params byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        static void Serve()
        {
            while (true)
            {
                int c = Next();
                if (c == 29)
                {
                    int cmd = Next(), n = Next();
                    if (cmd == 65 && n == 48)
                    {
                        Console.WriteLine("firmware");
                        Send(firmware);
                    }
                    else if (cmd == 65 && n == 55)
                    {
                        Console.WriteLine("project");
                        Send(project);
                    }
                    else if (cmd == 114 && n == 2)
                    {
                        Console.WriteLine("status " + status);
                        Send((byte)status);
                    }
                    else if (cmd == 97)
                    {
                        asb = n != 0;
                        Console.WriteLine(asb ? "ASB on" : "ASB off");
                    }
                }
                else if (c == 27 && Next() == 112)
                {
                    int m = Next(), t1 = Next(), t2 = Next();
                    int drawer = m == 0 || m == 48 ? 1 : m == 1 || m == 49 ? 2 : 0;
                    if (drawer > 0)
                    {
                        Console.WriteLine("drawer " + drawer + " pulse " + t1);
                        status |= drawer;
                        if (asb)
                        {
                            Send((byte)status);
                        }
                    }
                }
            }
        }
    }
}
