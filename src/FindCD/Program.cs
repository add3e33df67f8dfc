/*
 * Registers a pair of OLEforRetail CashDrawer service entries for each device that CDA.FindAllCDA
 * returns. Names are numbered from 01, with a prefix that defaults to CD or comes from the first
 * argument. Each device's entries are deleted and then recreated as a main subkey and an _2 subkey
 * that share its port. Leftover numbers up to 10 are removed afterwards. The exit code is -1 when
 * no device was found and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;
using ALBEVAN;

namespace FindCD
{
    class Program
    {

        static void Main(string[] args)
        {
            string DevName = "CD";
            int LastDevNum = 0;
            string port = "";
            #region main
            if (args.Length > 0)
            {
                DevName = args[0];
            }
            List<CDAInfo> CDs = CDA.FindAllCDA();
            foreach (CDAInfo cda in CDs)
            {
                port = cda.PortName;
                // The counter is incremented before the registry work, so a device whose entries
                // fail to be written still uses up its number. For example, the first device is
                // CD01, or POS01 when the argument is POS.
                string deviceName = String.Format("{0}{1:00}", DevName, ++LastDevNum);
                try
                {
                    // Deleting first removes the stale subkey and any value on the parent key that
                    // points to this name. The _2 subkey is not deleted here, but CreateCD
                    // overwrites its values.
                    DeleteCD(deviceName);
                    CreateCD(deviceName, port);
                    Console.WriteLine("Found " + port + " BaudRate 115200");
                    Console.WriteLine("OPOS Device " + deviceName + " created");
                    Console.WriteLine("");
                }
                catch
                {
                    // Registry writes under HKEY_LOCAL_MACHINE fail without enough rights. The
                    // loop then continues with the next device.
                    Console.WriteLine("Fail to create device for " + port + ", please run again with administrator.");
                }
            }

            // Clears leftover numbered entries up to 10, e.g. if two drawers are found, CD03 to
            // CD10 are removed, each with its "_2" entry.
            for (int i = LastDevNum + 1; i <= 10; i++)
            {
                DeleteCD(String.Format("{0}{1:00}", DevName, i));
                DeleteCD(String.Format("{0}{1:00}_2", DevName, i));
            }
            // The exit code depends only on whether any device was detected, not on whether its
            // entries were written.
            if (LastDevNum == 0)
            {
                Console.WriteLine("Can't found and RALRETRA!");
                System.Environment.Exit(-1);
            }
            System.Environment.Exit(0);
            #endregion
        }

        #region DeleteCD
        /// <summary>
        /// Opens the CashDrawer key for writing. If the device subkey does not exist,
        /// DeleteSubKeyTree throws and the catch skips the value cleanup, so this method never
        /// reports an error.
        /// </summary>
        static void DeleteCD(string DeviceName)
        {
            RegistryKey CashDrawerKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\OLEforRetail\\ServiceOPOS\\CashDrawer", true);
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\OLEforRetail\\ServiceOPOS\\CashDrawer\\" + DeviceName);
                string[] values = CashDrawerKey.GetValueNames();
                foreach (string value in values)
                {
                    // Removes each value on the CashDrawer key whose data equals the device name.
                    if (CashDrawerKey.GetValue(value).ToString() == DeviceName)
                    {
                        CashDrawerKey.DeleteValue(value);
                    }
                }
            }
            catch
            { ; }
            finally
            {
                if (CashDrawerKey != null)
                {
                    CashDrawerKey.Close();
                }
            }
        }

        /// <summary>
        /// CreateSubKey makes sure each key exists before Registry.SetValue writes to it. SetValue
        /// needs the full path starting with HKEY_LOCAL_MACHINE, and the empty value name sets the
        /// key's default value. Exceptions are not caught here and reach the catch in Main.
        /// </summary>
        static void CreateCD(string DeviceName, string Port)
        {
            string DeviceName2 = DeviceName + "_2";
            string subkey;
            
            subkey = @"SOFTWARE\OLEforRetail\ServiceOPOS\CashDrawer\" + DeviceName;
            Registry.LocalMachine.CreateSubKey(subkey).Close();
            subkey = @"HKEY_LOCAL_MACHINE\" + subkey;
            Registry.SetValue(subkey, "", "RALRETRA.CashDrawer.1", RegistryValueKind.String);
            Registry.SetValue(subkey, "COM", Port, RegistryValueKind.String);
            Registry.SetValue(subkey, "DeviceDesc", "RALRETRA CashDrawer Port 1", RegistryValueKind.String);
            Registry.SetValue(subkey, "DeviceName", DeviceName, RegistryValueKind.String);
            Registry.SetValue(subkey, "DrawerStatus", 1, RegistryValueKind.DWord);

            // The second entry differs from the first only in its name and description, plus an
            // extra Port DWORD set to 1.
            subkey = @"SOFTWARE\OLEforRetail\ServiceOPOS\CashDrawer\" + DeviceName2;
            Registry.LocalMachine.CreateSubKey(subkey).Close();
            subkey = @"HKEY_LOCAL_MACHINE\" + subkey;
            Registry.SetValue(subkey, "", "RALRETRA.CashDrawer.1", RegistryValueKind.String);
            Registry.SetValue(subkey, "COM", Port, RegistryValueKind.String);
            Registry.SetValue(subkey, "DeviceDesc", "RALRETRA CashDrawer Port 2", RegistryValueKind.String);
            Registry.SetValue(subkey, "DeviceName", DeviceName2, RegistryValueKind.String);
            Registry.SetValue(subkey, "DrawerStatus", 1, RegistryValueKind.DWord);
            Registry.SetValue(subkey, "Port", 1, RegistryValueKind.DWord);
        }

        #endregion
    }
}
