/*
 * Checks pieces of the phone link that need no network. Protocol-buffer round trips must keep the
 * concrete packet kind when read back through the base type. It also covers start-code checks on
 * H.264 and H.265 frame data, offset handling in ByteStream, and the static discovery list.
 */
using System.Linq;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils.Settings.Mobile;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;
using Xunit;

namespace NORRARO.Tests._013
{
    public class PhoneLinkPacketTests
    {
        [Fact]
        public void PacketReadAsBaseComesBackAsTheKindSent()
        {
            var response = new BeaconResponse { Timestamp = 7, PhoneName = "phone", VersionReadable = "1.0 (2400)", ProtocolVersion = 3 };
            // Reading through ProtoPacket and then casting shows that the serialized bytes carry
            // enough to rebuild a BeaconResponse. A null result means the kind was lost.
            var read = Serialization.ProtoDeserialize<ProtoPacket>(Serialization.ProtoSerialize(response)) as BeaconResponse;

            Assert.NotNull(read);
            // The u and ul suffixes make the tuple element types match the properties, so
            // Assert.Equal compares like with like.
            Assert.Equal(("phone", 3u, 7ul), (read.PhoneName, read.ProtocolVersion, read.Timestamp));
            // The tracking handler drops anything that is not tracking data.
            Assert.Null(Serialization.ProtoDeserialize<ProtoPacket>(Serialization.ProtoSerialize(new SyncPacket())) as TrackingData);
            // The settings push carries its kind like every other control packet.
            var control = Serialization.ProtoDeserialize<ControlPacket>(Serialization.ProtoSerialize(new ControlPacket(new RemoteSettings())));
            // A packet built from RemoteSettings alone is expected to get both the TControl type
            // and the settings command.
            Assert.Equal((ProtoPacketType.TControl, ControlPacket.ControlCommand.SetRemoteSetings), (control.Type, control.Command));
        }

        /// <summary>
        /// Every row passes offset 0. The fourth row shows that only that offset is checked: the
        /// header byte the first row treats as a keyframe sits behind a start code at index 1, and
        /// the result is still false. The second row uses a three-byte start code.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }, true, false)]
        [InlineData(new byte[] { 0, 0, 1, 0x67, 0x42, 0 }, false, true)]
        [InlineData(new byte[] { 0, 0, 0, 1, 0x41, 0x9a }, false, false)]
        [InlineData(new byte[] { 0x65, 0, 0, 1, 0x65, 0 }, false, false)]
        public void H264KeyframesAndParameterSetsAreFoundAfterTheStartCode(byte[] data, bool keyframe, bool sps)
        {
            Assert.Equal(keyframe, FrameUtils.IsH264Keyframe(data, 0));
            Assert.Equal(sps, FrameUtils.IsH264Sps(data, 0));
        }

        [Theory]
        [InlineData(new byte[] { 0, 0, 0, 1, 0x26, 0x01 }, true, false)]
        [InlineData(new byte[] { 0, 0, 0, 1, 0x40, 0x01 }, false, true)]
        [InlineData(new byte[] { 0, 0, 0, 1, 0x02, 0x01 }, false, false)]
        public void H265KeyframesAndParameterSetsAreFoundAfterTheStartCode(byte[] data, bool keyframe, bool vps)
        {
            Assert.Equal(keyframe, FrameUtils.IsH265Keyframe(data, 0));
            Assert.Equal(vps, FrameUtils.IsH265Vps(data, 0));
        }

        [Fact]
        public void ByteStreamWritesAndReadsAtTheCallersOffsets()
        {
            var stream = new ByteStream();
            stream.Write(new byte[] { 9, 1, 2, 3 }, 1, 3);
            var read = new byte[] { 7, 0, 0, 0 };

            // Writing took bytes 1 to 3 of the source, skipping the leading 9. Reading fills from
            // index 1, so the 7 at index 0 stays and the count is 3.
            Assert.Equal(3, stream.Read(read, 1, 3));
            Assert.Equal(new byte[] { 7, 1, 2, 3 }, read);
        }

        [Fact]
        public void AnsweringPhonesAreListedOnceUntilTheListIsReset()
        {
            // The list is static, so it is cleared first in case other tests filled it.
            DiscoveryStatus.ResetList();
            DiscoveryStatus.NotifyNewDevice("10.0.0.2", "phone", Endpoints.VridgeDiscoveryBroadcastVersion);
            DiscoveryStatus.NotifyNewDevice("10.0.0.2", "phone", Endpoints.VridgeDiscoveryBroadcastVersion + 1);

            // Two notices from one IP leave a single entry, and that entry reflects the second
            // notice's mismatched protocol version.
            var device = Assert.Single(DiscoveryStatus.ActiveDevices);
            Assert.Equal(("10.0.0.2", true), (device.Ip, device.ProtocolMismatch));

            DiscoveryStatus.ResetList();
            Assert.Empty(DiscoveryStatus.ActiveDevices);
        }
    }
}
