/*
 * Tests VridgeSettings save, load, defaults and copies, the file watcher's change names, the
 * cross-thread settings lock, and Finch/DOF-remapper equality and protobuf round trips. Once the
 * watcher has been started, a reload can swap VridgeSettings.Current at any time. So tests that
 * change Current and read it back run through SettingsReloads.Run, which retries them. All these
 * classes share the "VridgeSettings" collection, so none of them run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using ProtoBuf;
using SharpDX.XInput;
using VridgeSettingsLock = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsLock;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using Xunit;

namespace NORRARO.Tests._010
{
    /// <summary>
    /// Once a test has started the settings watcher, each save of Config/vridge.cfg is followed, some time later, by a
    /// reload that replaces VridgeSettings.Current, and one that an earlier test started may land during the next.
    /// </summary>
    internal static class SettingsReloads
    {
        /// <summary>Runs a test that changes Current and reads it back, again when it failed after a reload replaced Current (five runs at most).</summary>
        public static void Run(Action test)
        {
            // The loop has no end condition. It returns when the test passes, and it leaves by
            // exception when the filter below declines.
            for (var run = 1; ; run++)
            {
                // Current is captured before each run, so the filter can tell whether a reload
                // replaced it during that run.
                var current = VridgeSettings.Current;
                try
                {
                    test();
                    return;
                }
                catch when (run < 5 && VridgeSettings.Current != current)
                {
                }
            }
        }
    }

    [Collection("VridgeSettings")]
    public class VridgeSettingsTests
    {
        [Fact]
        public void SaveWritesWhatLoadReadsBackAndMissingFileIsCreatedWithDefaults() => SettingsReloads.Run(() =>
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // dir is never created here, so Save must create the missing folder itself.
            var path = Path.Combine(dir, "vridge.cfg");
            VridgeSettings.UseDefaultSettings();
            VridgeSettings.Current.BitrateMbps = 42;
            VridgeSettings.Save(path);
            VridgeSettings.UseDefaultSettings();
            VridgeSettings.Load(path);
            Assert.Equal(42, VridgeSettings.Current.BitrateMbps);
            // The FPSMode value is written as a quoted string, so the enum is stored by name and
            // not by number.
            Assert.Contains("\"FPSMode\": \"", File.ReadAllText(path));

            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                // With the working directory set to dir, InitAndLoad finds no settings file. It
                // creates one and loads defaults, so the bitrate equals a fresh instance's
                // default, not the 42 saved to dir/vridge.cfg.
                VridgeSettings.InitAndLoad(NORRARO.Vridge.SharedUtils.AppType.Launcher);
                Assert.True(File.Exists(VridgeSettings.SettingsPath));
                Assert.Equal(new VridgeSettings().BitrateMbps, VridgeSettings.Current.BitrateMbps);
            }
            finally { Environment.CurrentDirectory = old; }
        });

        [Fact]
        public void SnapshotAndCopyFromAreIndependentOfCurrent() => SettingsReloads.Run(() =>
        {
            VridgeSettings.UseDefaultSettings();
            var snapshot = VridgeSettings.Snapshot();
            snapshot.Codec = NORRARO.Vridge.SharedUtils.Settings.Enums.EncoderCodec.HEVC;
            snapshot.GamepadControllerSettings.IsEnabled = true;
            var staged = new VridgeSettings();
            staged.CopyFrom(VridgeSettings.Current);
            staged.RemoteSettings.StreamSettings.IPD = 0.07f;

            // H264 is the default codec, so the HEVC set on the snapshot must not reach Current.
            Assert.Equal(NORRARO.Vridge.SharedUtils.Settings.Enums.EncoderCodec.H264, VridgeSettings.Current.Codec);
            Assert.False(VridgeSettings.Current.GamepadControllerSettings.IsEnabled);
            // Current must keep its own IPD, so CopyFrom must not share the nested RemoteSettings
            // objects with staged.
            Assert.NotEqual(0.07f, VridgeSettings.Current.RemoteSettings.StreamSettings.IPD);
        });

        [Fact]
        public void ChangingTheFileOnDiskRaisesSettingsChangedWithTheChangedNames()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            var got = new List<string>();
            var raised = new ManualResetEventSlim();
            EventHandler<List<string>> h = (s, names) => { lock (got) got.AddRange(names); raised.Set(); };
            try
            {
                VridgeSettings.UseDefaultSettings();
                // The defaults are saved before the watch begins, so the watcher compares later
                // edits against this file.
                VridgeSettings.Save();
                VridgeSettingsWatcher.BeginWatch();
                VridgeSettingsWatcher.SettingsChanged += h;
                var changed = VridgeSettings.Snapshot();
                changed.FPS = 30;
                changed.MouseKeyboardControllerSettings.IsEnabled = true;
                changed.GamepadControllerSettings.ButtonBindings[Model2DOFActionTypes.Jump] = GamepadButtonFlags.Y;
                using (new VridgeSettingsLock()) // not while a reload reads it
                    File.WriteAllText(VridgeSettings.SettingsPath, changed.ToString());
                // Waiting up to 5 s covers the watcher's delay. The extra 300 ms lets any
                // follow-up events add their names before the set is compared.
                Assert.True(raised.Wait(5000));
                Thread.Sleep(300);
                // Names are dotted paths, and dictionary entries are named by key, such as Jump.
                // The HashSet comparison ignores order and repeats, but any extra name fails the
                // test.
                lock (got) Assert.Equal(new HashSet<string> { nameof(VridgeSettings.FPS), "MouseKeyboardControllerSettings.IsEnabled",
                    "GamepadControllerSettings.ButtonBindings.Jump" }, new HashSet<string>(got));
            }
            finally { VridgeSettingsWatcher.SettingsChanged -= h; Environment.CurrentDirectory = old; }
        }

        [Fact]
        public void ALockLeftByAThreadThatEndedIsFreeAgainOnceTheNextTakerHasBeenTold()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "vridge.cfg");
            // The lock is taken on a thread that ends without disposing it, so the lock is left
            // abandoned.
            var owner = new Thread(() => new VridgeSettingsLock());
            owner.Start();
            owner.Join();
            // The next taker is told with AbandonedMutexException. After that, a Save on another
            // thread must get the lock within 15 s, not wait forever.
            Assert.Throws<AbandonedMutexException>(() => new VridgeSettingsLock());
            Assert.True(Task.Run(() => VridgeSettings.Save(path)).Wait(15000));
        }

        [Fact]
        public void EqualFinchAndDofRemapperSettingsHashAlikeAndFinchSettingsSurviveProtobuf()
        {
            Assert.Equal(FinchSettings.Default.GetHashCode(), FinchSettings.Default.GetCopy().GetHashCode());
            // Default is read twice, so two Default values must hash alike.
            Assert.Equal(DofRemapperSettings.Default.GetHashCode(), DofRemapperSettings.Default.GetHashCode());

            var sent = FinchSettings.Default;
            sent.ControllerLocalPositionOffsetLeft[1] = 0.1f;
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, sent);
                stream.Position = 0;
                // Assert.Equal uses the type's equality, so the deserialized copy must match every
                // field, including the changed offset at index 1.
                Assert.Equal(sent, Serializer.Deserialize<FinchSettings>(stream));
            }
        }
    }
}
