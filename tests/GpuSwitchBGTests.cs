/*
 * Runs the background assembly's device enumeration, device triggering, logging and launch setting
 * against the same fake table and settings the GPUSwitch tests use. It also checks that both
 * assemblies read the launch setting from the same place.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class GpuSwitchBGTests
    {
        [Fact]
        public void EnumDevicesTypesTheAdaptersAndTriggerDeviceChangesTheirState()
        {
            using (var table = new DeviceTable(GPUSwitchTests.Adapters))
            {
                var gpus = GpuSwitchBG.GPU.EnumDevices();
                // This assembly reports types as upper-case strings rather than GPU constants.
                Assert.Equal(new[] { "UMA", "DGPU", "EGPU" }, gpus.Select(x => x.Type));
                Assert.Equal(new object[] { -1, -1, 43 }, gpus.Select(x => x.ProblemCode));

                // TriggerDevice writes the new state into the table file, so the second
                // EnumDevices reads it back.
                GpuSwitchBG.DeviceMgr.TriggerDevice(gpus[0].ID, GpuSwitchBG.DeviceMgr.DEVICE_DISABLE);
                GpuSwitchBG.DeviceMgr.TriggerDevice(gpus[2].ID, GpuSwitchBG.DeviceMgr.DEVICE_ENABLE);

                gpus = GpuSwitchBG.GPU.EnumDevices();
                Assert.Equal(new[] { "CM_PROB_DISABLED", "CM_PROB_DISABLED", "DN_STARTED" }, gpus.Select(x => x.State));
                // Enabling the third adapter clears its problem code along with its problem state.
                Assert.Equal(new object[] { -1, -1, -1 }, gpus.Select(x => x.ProblemCode));
            }
        }

        [Fact]
        public void LogManagerGoesOnWhenItsFileCannotBeOpened()
        {
            GPUSwitchTests.LogsWhenTheFileCannotBeOpened(typeof(GpuSwitchBG.GPU));
        }

        [Fact]
        public void LaunchWhenConnectedIsReadFromWhereThePageStoresIt()
        {
            GPUSwitch.Managers.ConfigManager.LaunchWhenConnectedSetting = "1";
            // The value is written through the GPUSwitch class and read through the background
            // one, so both must use the same storage.
            Assert.Equal("1", GpuSwitchBG.ConfigManager.LaunchWhenConnectedSetting);

            GPUSwitch.Managers.ConfigManager.LaunchWhenConnectedSetting = "";
            Assert.Equal("", GpuSwitchBG.ConfigManager.LaunchWhenConnectedSetting);
        }
    }
}
