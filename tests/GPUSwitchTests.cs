/*
 * Checks the GPUSwitch assembly's device parsing, settings, pipe command and file lookups against
 * fake inputs. The inputs are device tables from DeviceTable, a pipe server from TestPipe, and
 * files written next to the test binaries and deleted afterwards. Several tests change static
 * settings or process-wide state, so they depend on the assembly attribute in TestPipe.cs that
 * runs tests one at a time. GpuSwitchBGTests reuses the log helper at the end with a type from its
 * own assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GPUSwitch;
using GPUSwitch.Managers;
using Mellaza.Managers;
using Xunit;

namespace Tests
{
    public class GPUSwitchTests
    {
        /// <summary>
        /// Each record has the form ID:description:bus text:state:parent. The third record is in
        /// lower case and has a problem code after '@' in its state. The tests expect its ID
        /// upper-cased and the code split off.
        /// </summary>
        internal static readonly string[] Adapters =
        {
            @"PCI\VEN_8086&DEV_3E9B\3&11583659&0&10:Intel(R) UHD Graphics 630:Bus 0:DN_STARTED:ACPI\PNP0A08\0",
            @"PCI\VEN_10DE&DEV_1F10\4&2D0E0D6F&0&0008:NVIDIA GeForce RTX 2070:Bus 1, device 0:CM_PROB_DISABLED:PCI\VEN_8086&DEV_1901\3&11583659&0&08",
            @"pci\ven_1002&dev_687f\6&1a2b3c4d&0&0000:AMD Radeon RX Vega:Bus 61:DN_HAS_PROBLEM@43:PCI\VEN_8086&DEV_15DA_0A66\5&2",
        };

        [Fact]
        public void EnumDevicesTypesTheAdaptersOfTheTable()
        {
            // The table reaches the code under test through an environment variable, and its file
            // is deleted when the using block ends.
            using (new DeviceTable(Adapters))
            {
                var gpus = GPU.EnumDevices();

                // The types come out in table order, one per record.
                Assert.Equal(new[] { GPU.UMA, GPU.dGPU, GPU.eGPU }, gpus.Select(x => x.Type));
                // The bus number is read from the third field even when text follows it: "Bus 1,
                // device 0" gives 1.
                Assert.Equal(new uint[] { 0, 1, 61 }, gpus.Select(x => x.BusNumber));
                Assert.Equal(new[] { "DN_STARTED", "CM_PROB_DISABLED", "DN_HAS_PROBLEM" }, gpus.Select(x => x.State));
                // ProblemCode is -1 when the state has no '@' part. "DN_HAS_PROBLEM@43" gives
                // state DN_HAS_PROBLEM and code 43.
                Assert.Equal(new object[] { -1, -1, 43 }, gpus.Select(x => x.ProblemCode));
                // The lower-case record's ID comes back fully upper-cased.
                Assert.Equal(@"PCI\VEN_1002&DEV_687F\6&1A2B3C4D&0&0000", gpus[2].ID);
                Assert.Equal("NVIDIA GeForce RTX 2070", gpus[1].Desc);
            }
        }

        [Fact]
        public void ParseDeviceDataRejectsAShortRecordAndConvertIDReadsInterfacePaths()
        {
            // Four fields, one short of a table record, make ParseDeviceData throw an index
            // exception.
            Assert.ThrowsAny<IndexOutOfRangeException>(() => DeviceMgr.ParseDeviceData("ID:Desc:Bus 1:DN_STARTED"));
            // The leading \\?\ is dropped, '#' separators become '\', and the trailing {GUID}
            // segment goes.
            Assert.Equal(@"PCI\VEN_10DE&DEV_1F10\4&2D0E", DeviceMgr.ConvertID(@"\\?\PCI#VEN_10DE&DEV_1F10#4&2D0E#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}"));
            // A path with too few segments gives an empty string rather than an exception.
            Assert.Equal("", DeviceMgr.ConvertID(@"\\?\PCI#VEN_10DE&DEV_1F10"));
        }

        [Fact]
        public void SettingsComeBackAsStoredAndEmptyRemovesThem()
        {
            ConfigManager.AutoSwitchSetting = "1";
            ConfigManager.LaunchWhenConnectedSetting = "0";
            Assert.Equal("1", ConfigManager.AutoSwitchSetting);
            Assert.Equal("0", ConfigManager.LaunchWhenConnectedSetting);

            // Assigning "" removes a setting, and reading a missing one returns "". Both settings
            // end the test cleared, so later tests see no leftover value.
            ConfigManager.AutoSwitchSetting = "";
            ConfigManager.LaunchWhenConnectedSetting = "";
            Assert.Equal("", ConfigManager.AutoSwitchSetting);
            Assert.Equal("", ConfigManager.LaunchWhenConnectedSetting);

            ConfigManager.DontRemindSetting = true;
            Assert.True(ConfigManager.DontRemindSetting);
            ConfigManager.DontRemindSetting = false;
            Assert.False(ConfigManager.DontRemindSetting);
        }

        [Fact]
        public void SwitchGPUSendsTheSwitchListAndEnablesTheChosenAdapter()
        {
            using (var table = new DeviceTable(@"U:Intel(R) UHD Graphics:Bus 0:CM_PROB_DISABLED:ACPI\0", @"D:NVIDIA GeForce RTX 2070:Bus 1:CM_PROB_DISABLED:PCI\1", @"E:AMD Radeon RX Vega:Bus 61:CM_PROB_DISABLED:PCI\VEN_8086&DEV_15DA_0A66\5"))
            using (var pipe = new TestPipe())
            {
                // This client was never connected, so SwitchGPU returns false.
                Assert.False(new AboutThisValvaraPipeClient(pipe.Path).SwitchGPU("NVIDIA GeForce RTX 2070"));

                var client = new AboutThisValvaraPipeClient(pipe.Path);
                // Waits for PipeConnected so the command below is not sent before the pipe is
                // open.
                TestPipe.Connect(client);

                Assert.True(client.SwitchGPU("NVIDIA GeForce RTX 2070"));

                int commandId;
                byte[] data = pipe.ReadPacket(out commandId);
                Assert.Equal(177, commandId);
                // The ASCII list has U with 1, then D and E with 2, then D and E with 1, and each
                // entry ends in '|'.
                Assert.Equal("U:1|D:2|E:2|D:1|E:1|", Encoding.ASCII.GetString(data));
                // SwitchGPU also writes the chosen adapter's new state into the table: its
                // CM_PROB_DISABLED becomes DN_STARTED.
                Assert.Equal(@"D:NVIDIA GeForce RTX 2070:Bus 1:DN_STARTED:PCI\1", table.Records[1]);
            }
        }

        [Fact]
        public void UpdateListsSkipAnSPWithoutIdAndReadAsEmptyWhenMissingOrCutShort()
        {
            // Checked before any list file is written, the list reads as empty rather than null.
            Assert.Empty(ConfigManager.CrucialUpdateNeedList);

            string list = AppDomain.CurrentDomain.BaseDirectory + @"Data\ValvaraByHP.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            try
            {
                // The second SP has no Id and is skipped, so the version is the first SP's "7".
                File.WriteAllText(list, "<SP Id=\"7\"/><SP/>");
                Assert.Equal("7", ConfigManager.SoftPaqCurrentVersion);
                // When the file is cut off mid-element, the version reads as "" instead of
                // throwing.
                File.WriteAllText(list, "<SP Id=\"7\"/><SP Id=\"8\"");
                Assert.Equal("", ConfigManager.SoftPaqCurrentVersion);
            }
            finally
            {
                // Only the file is deleted; the Data folder stays.
                File.Delete(list);
            }
        }

        [Fact]
        public void TranslationManagerLoadsTheChosenLanguage()
        {
            string file = AppDomain.CurrentDomain.BaseDirectory + @"Strings\de-DE.ini";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // ITEM1 is the key Strings.APP_NAME resolves to in a language file.
            File.WriteAllText(file, "ITEM1=Grafik\r\n");
            try
            {
                // Setting Lang loads Strings\<culture>.ini, so the lookup below returns that
                // file's text.
                TranslationManager.Lang = "de-DE";
                Assert.Equal("Grafik", TranslationManager.GetString(Strings.APP_NAME));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LogManagerGoesOnWhenItsFileCannotBeOpened()
        {
            LogsWhenTheFileCannotBeOpened(typeof(AboutThisValvaraPipeClient));
        }

        /// <summary>
        /// Puts a folder where the assembly's LogManager writes its file, then logs from this thread and another.
        /// </summary>
        internal static void LogsWhenTheFileCannotBeOpened(Type inAssembly)
        {
            // The class is found by its full name inside the given assembly, so each assembly's
            // own LogManager is tested. The log path is read from its private static FilePathName
            // field.
            Type logManager = inAssembly.Assembly.GetType("Mellaza.Managers.LogManager");
            string path = (string)logManager.GetField("FilePathName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MethodInfo logMsg = logManager.GetMethod("LogMsg");
            object[] args = { Enum.Parse(logManager.GetNestedType("E_LEVEL"), "NORMAL"), "message" };
            // A file already at the path would make CreateDirectory fail. A directory at the log's
            // path then keeps the log file from opening.
            File.Delete(path);
            Directory.CreateDirectory(path);
            try
            {
                // The call must return normally; any exception would come back wrapped by Invoke
                // and fail the test.
                logMsg.Invoke(null, args);
                // The second call runs on another thread and must finish within 10 seconds. It
                // can't if the failed first call left the log's lock held.
                Assert.True(Task.Run(() => logMsg.Invoke(null, args)).Wait(10000), "the log stayed locked");
            }
            finally
            {
                Directory.Delete(path);
            }
        }
    }
}
