using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ALBEVAN;
using Microsoft.Win32;
using Xunit;

namespace FindCD.Tests
{
    /// <summary>
    /// Runs FindCD.exe and CDA against the controller stand-in of stubs/. This process and every
    /// one it starts share the registry folder, which each test begins empty.
    /// </summary>
    public class FindCDTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps concurrent runs on one machine apart; being static, the path is reused by
        /// every test of the class.
        /// </summary>
        static readonly string Reg = Path.Combine(Path.GetTempPath(), "FindCD.Tests." + Guid.NewGuid());
        const string CashDrawer = "SOFTWARE\\OLEforRetail\\ServiceOPOS\\CashDrawer";
        readonly List<Process> stubs = new List<Process>();

        static FindCDTests()
        {
            // Set before any registry access, since Mono's registry reads its location from this
            // variable; started processes inherit it because UseShellExecute is false.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Reg);
        }

        public FindCDTests()
        {
            Directory.CreateDirectory(Reg);
        }

        public void Dispose()
        {
            foreach (Process stub in stubs)
            {
                Stop(stub);
            }
            Directory.Delete(Reg, true);
        }

        static Process Mono(string exe, params string[] args)
        {
            // Each argument is quoted, so Stub's empty project still arrives as a third argument:
            // CDAStub.exe "VCP0" "F0 1.02" "".
            ProcessStartInfo info = new ProcessStartInfo("mono",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + string.Concat(args.Select(a => " \"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        string Stub(string driver, string firmware, string project = "")
        {
            Process stub = Mono("CDAStub.exe", driver, firmware, project);
            stubs.Add(stub);
            return stub.StandardOutput.ReadLine();
        }

        /// <summary>Ends a stand-in and returns the lines it printed after its port.</summary>
        static string Stop(Process stub)
        {
            stub.StandardInput.Close();
            // Reading to the end before waiting keeps a full output pipe from blocking the exit.
            string output = stub.StandardOutput.ReadToEnd();
            stub.WaitForExit();
            return output;
        }

        static string FindCD(out int exitCode, params string[] args)
        {
            Process p = Mono("FindCD.exe", args);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output;
        }

        static object Value(string device, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CashDrawer + "\\" + device))
            {
                // Null means either no device key or no such value; an empty name reads the key's
                // default value.
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void RegistersEachKnownControllerAsEntryPair()
        {
            string ftdi = Stub("VCP0", "F0 1.02");
            string nuvoton = Stub("USBSER000", "SP 2.10");
            Stub("Serial0", "F0 1.02");
            Stub("VCP1", "XX 1.00");

            int code;
            // DRW is the name prefix, giving DRW01 and DRW02.
            string output = FindCD(out code, "DRW");

            Assert.Equal(0, code);
            Assert.Contains("Found " + ftdi + " BaudRate 115200", output);
            Assert.Contains("Found " + nuvoton + " BaudRate 115200", output);
            Assert.Contains("OPOS Device DRW01 created", output);
            Assert.Contains("OPOS Device DRW02 created", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("Found ")));
            // The controllers may be numbered in either order, so COM values are compared sorted.
            Assert.Equal(new[] { ftdi, nuvoton }.OrderBy(p => p), new[] { Value("DRW01", "COM"), Value("DRW02", "COM") }.OrderBy(p => p));
            // Each controller gets a pair sharing one COM value: the base entry for port 1 with no
            // Port value, and the _2 entry with Port 1.
            foreach (string device in new[] { "DRW01", "DRW02" })
            {
                Assert.Equal("RALRETRA.CashDrawer.1", Value(device, ""));
                Assert.Equal("RALRETRA CashDrawer Port 1", Value(device, "DeviceDesc"));
                Assert.Equal(device, Value(device, "DeviceName"));
                Assert.Equal(1, Value(device, "DrawerStatus"));
                Assert.Null(Value(device, "Port"));
                Assert.Equal(Value(device, "COM"), Value(device + "_2", "COM"));
                Assert.Equal("RALRETRA.CashDrawer.1", Value(device + "_2", ""));
                Assert.Equal("RALRETRA CashDrawer Port 2", Value(device + "_2", "DeviceDesc"));
                Assert.Equal(device + "_2", Value(device + "_2", "DeviceName"));
                Assert.Equal(1, Value(device + "_2", "DrawerStatus"));
                Assert.Equal(1, Value(device + "_2", "Port"));
            }
            Assert.Null(Value("DRW03", "COM"));
        }

        [Fact]
        public void RerunRewritesEntriesAndRemovesLeftovers()
        {
            string first = Stub("VCP0", "JE 1.00");
            Stub("ProlificSerial0", "PA 1.00");
            int code;
            FindCD(out code);
            // Without arguments the names start with CD; this proves CD02 existed before the
            // rerun.
            Assert.Equal("CD02", Value("CD02", "DeviceName"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CashDrawer, true))
            {
                // Default points at the device the rerun must remove, so its removal is checked at
                // the end.
                key.SetValue("Default", "CD02");
            }
            Stop(stubs[1]);

            string output = FindCD(out code);

            Assert.Equal(0, code);
            Assert.Contains("OPOS Device CD01 created", output);
            Assert.Equal(first, Value("CD01", "COM"));
            Assert.Equal(first, Value("CD01_2", "COM"));
            Assert.Null(Value("CD02", "DeviceName"));
            Assert.Null(Value("CD02_2", "DeviceName"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CashDrawer))
            {
                Assert.DoesNotContain("Default", key.GetValueNames());
            }
        }

        [Fact]
        public void NothingFoundExitsWithMinusOne()
        {
            int code;
            string output = FindCD(out code);

            Assert.Equal("Can't found and RALRETRA!", output.Trim());
            // A Unix exit status keeps only the low 8 bits, so -1 appears as 255.
            Assert.Equal(255, code);
        }

        [Fact]
        public void RefusedRegistryWriteIsReportedAndRunGoesOn()
        {
            string first = Stub("VCP0", "D0 1.00");
            string second = Stub("USBSER000", "AY 1.00");
            string folder = Path.Combine(Reg, "LocalMachine", "software", "oleforretail", "serviceopos");
            Directory.CreateDirectory(folder);
            // A plain file sits where the CashDrawer key's folder would be, so creating that key
            // fails for each controller.
            File.WriteAllText(Path.Combine(folder, "cashdrawer"), "");

            int code;
            string output = FindCD(out code);

            // The failure is printed once per controller while the exit code stays 0.
            Assert.Equal(0, code);
            Assert.Contains("Fail to create device for " + first + ", please run again with administrator.", output);
            Assert.Contains("Fail to create device for " + second + ", please run again with administrator.", output);
            Assert.DoesNotContain("created", output);
        }

        [Fact]
        public void FindAllCdaQueriesEachController()
        {
            string ftdi = Stub("VCP0", "F0 1.02", "Drawer A");
            string prolific = Stub("ProlificSerial0", "SP 2.10", "Drawer B");
            string nuvoton = Stub("USBSER000", "PA 3.00", "Drawer C");

            List<CDAInfo> found = CDA.FindAllCDA().OrderBy(i => i.ID).ToList();

            Assert.Equal(new[] { "ProlificSerial0", "USBSER000", "VCP0" }, found.Select(i => i.ID));
            // The type follows the driver name: ProlificSerial0 gives Prolific, USBSER000 Nuvoton,
            // VCP0 FTDI.
            Assert.Equal(new[] { "Prolific", "Nuvoton", "FTDI" }, found.Select(i => i.Type));
            Assert.Equal(new[] { prolific, nuvoton, ftdi }, found.Select(i => i.PortName));
            Assert.Equal(new[] { "SP 2.10", "PA 3.00", "F0 1.02" }, found.Select(i => i.Version));
            Assert.Equal(new[] { "Drawer B", "Drawer C", "Drawer A" }, found.Select(i => i.Project));
            Assert.Equal("\\Device\\VCP0", found[2].Regkey);
            Assert.Equal(0, CDA.GetStatus(ftdi));
            Assert.Equal(-1, CDA.GetStatus(Path.Combine(Reg, "no-port")));
        }

        [Fact]
        public void DrawerCommandsReachTheController()
        {
            string port = Stub("VCP0", "F0 1.02");

            // 300 is logged as pulse 250, so the time is capped at 250; -1 adds no line to the
            // log.
            CDA.FireDrawer1(port, 300);
            CDA.FireDrawer1(port, -1);
            Assert.Equal(1, CDA.GetStatus(port));
            CDA.FireDrawer2(port, 10);
            Assert.Equal(3, CDA.GetStatus(port));
            // FireDrawer30 and FireDrawer31 reach drawers 1 and 2 with their argument as the pulse
            // time.
            CDA.FireDrawer30(port, 48);
            CDA.FireDrawer31(port, 49);
            CDA.ASBON(port);
            CDA.ASBOFF(port);

            // Lines come in command order; RemoveEmptyEntries drops the empty piece after the last
            // newline.
            Assert.Equal(new[] { "drawer 1 pulse 250", "status 1", "drawer 2 pulse 10", "status 3",
                "drawer 1 pulse 48", "drawer 2 pulse 49", "ASB on", "ASB off" },
                Stop(stubs[0]).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
