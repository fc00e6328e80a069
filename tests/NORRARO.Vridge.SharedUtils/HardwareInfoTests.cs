/*
 * Checks HardwareInfo against the running Linux machine. The machine ID must be 64 lowercase hex
 * characters and the same on a second call. The CPU name must match /proc/cpuinfo, and the GPU
 * text must have one " with driver " entry per PCI display device.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NORRARO.Vridge.SharedUtils;
using Xunit;

namespace NORRARO.Tests._010
{
    public class HardwareInfoTests
    {
        [Fact]
        public void MachineIdIsOneStable64HexIdAndCpuAndGpuAreThisMachines()
        {
            var id = HardwareInfo.GenerateMachineID();
            Assert.Matches("^[0-9a-f]{64}$", id);
            Assert.Equal(id, HardwareInfo.GenerateMachineID());

            // Splitting into at most two parts keeps any colon inside the model name. Only the
            // first "model name" line is used, even on machines with many cores.
            var modelName = File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(new[] { ':' }, 2)[1].Trim();
            Assert.Equal(modelName, HardwareInfo.GetCPUName());

            // One "<name> (<processor> with driver <version>, <date>)" entry per display adapter.
            var displayDevices = Directory.GetDirectories("/sys/bus/pci/devices").Count(d => File.ReadAllText(d + "/class").StartsWith("0x03"));
            // A PCI class code starting with 0x03 is a display controller. So two such devices
            // under /sys should give two " with driver " matches.
            Assert.Equal(displayDevices, Regex.Matches(HardwareInfo.LoadGPUData(), " with driver ").Count);
        }
    }
}
