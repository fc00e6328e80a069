/*
 * Holds one head pose as an optional orientation quaternion and an optional position vector, where
 * null means the sample carried no value for that part. The byte-array constructor decodes each
 * supported head-tracking format into these fields. Update merges a decoded sample into an
 * existing pose so that missing parts keep their old values. WithOffsets applies the recenter and
 * API yaw offsets read from the router. The result can be flattened into a transposed 4x4 matrix
 * or packed into a 32-byte head-orientation packet, and temporary float buffers come from the
 * shared ArrayPool.
 */
using SharpDX;
using System;
using System.Buffers;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    internal class PosePair : IPosePair
    {
        /// <summary>
        /// Null means the decoded sample had no orientation, and Update then keeps the previous
        /// value.
        /// </summary>
        public Quaternion? Orientation { get; set; }
        public Vector3? Position { get; set; }
        
        public PosePair()
        {
            Orientation = Quaternion.Identity;
            Position = Vector3.Zero;
        }
        public PosePair(Quaternion? orientation, Vector3? position)
        {
            Orientation = orientation;
            Position = position;
        }

        /// <summary>
        /// Decodes one sample according to its format; each format has a fixed byte layout, and
        /// unknown formats throw.
        /// </summary>
        public PosePair(int dataFormat, byte[] data)
        {
            switch ((HeadTrackingRequest.Task) dataFormat)
            {
                // Three floats pitch, yaw, roll, then X, Y, Z. RotationYawPitchRoll takes yaw
                // first, hence index 1 before index 0. Pooled arrays may be longer than requested,
                // so only the first elements are used.
                case HeadTrackingRequest.Task.Positional7DoFEuler:
                    float[] buffer3 = Buffers.Rent(3);
                    float[] position3 = Buffers.Rent(3);
                    Buffer.BlockCopy(data, 0, buffer3, 0, 12);
                    Buffer.BlockCopy(data, 12, position3, 0, 12);
                    Orientation = Quaternion.RotationYawPitchRoll(buffer3[1], buffer3[0], buffer3[2]);
                    Position = new Vector3(position3[0], position3[1], position3[2]);
                    Buffers.Return(buffer3);
                    Buffers.Return(position3);
                    break;
                // Quaternion X, Y, Z, W in bytes 0 to 15, position in bytes 16 to 27.
                case HeadTrackingRequest.Task.Positional7DoFQuaternion:
                    float[] buffer4 = Buffers.Rent(4);
                    float[] position4 = Buffers.Rent(3);
                    Buffer.BlockCopy(data, 0, buffer4, 0, 16);
                    Buffer.BlockCopy(data, 16, position4, 0, 12);
                    Orientation = new Quaternion(buffer4[0], buffer4[1], buffer4[2], buffer4[3]);
                    Position = new Vector3(position4[0], position4[1], position4[2]);
                    Buffers.Return(buffer4);
                    Buffers.Return(position4);
                    break;
                // Position only; orientation stays null so Update keeps the previous orientation.
                case HeadTrackingRequest.Task.PositionalPose16:
                    var temp = Buffers.Rent(3);
                    Buffer.BlockCopy(data, 0, temp, 0, 12);
                    Position = new Vector3(temp[0], temp[1], temp[2]);
                    Orientation = null;
                    Buffers.Return(temp);
                    break;
                case HeadTrackingRequest.Task.Full12DofMultipleMatrices:
                    var orientationAndPosition1 = ConvertPoseIntoPosePair(data);
                    Orientation = orientationAndPosition1.Orientation;
                    Position = orientationAndPosition1.Position;
                    break;
                // Rotation only: any translation in the matrix is discarded.
                case HeadTrackingRequest.Task.RotationalLaserMatrix:
                case HeadTrackingRequest.Task.RotationalSteamLaserMatrix:
                    var orientationAndPosition2 = ConvertPoseIntoPosePair(data);
                    Orientation = orientationAndPosition2.Orientation;
                    Position = null;
                    break;
                default:
                    throw new ArgumentException($"{dataFormat} (len: {data.Length}) doesn't represent a known pose format.");
            }
        }
        
        public void Update(int dataFormat, byte[] data, bool isPositionInHeadSpace)
        {
            // Decodes into a temporary pose and copies over only its non-null parts.
            var newPose = new PosePair(dataFormat, data);

            if (newPose.Position != null)
            {
                Position = newPose.Position;

                // Internal samples are rotated by the current recenter yaw; with a zero offset the
                // position is unchanged.
                if (isPositionInHeadSpace)
                {
                    Position = Math3D.QuatMulVector(Quaternion.RotationYawPitchRoll(Router.Instance.Tracking.RecenterYawOffset, 0f, 0f), newPose.Position.Value);
                }
            }

            if (newPose.Orientation != null)
            {
                Orientation = newPose.Orientation;
            }
        }

        /// <summary>
        /// Returns a new pose with both parts filled, turning nulls into identity and zero.
        /// Orientation is turned by the API yaw plus, by default, the recenter yaw. Position is
        /// turned by the API yaw only, unless isPositionAlignedToHeadSpace adds the recenter yaw as
        /// well. Example: API 0.1 and recenter 0.5 give 0.6 rad for orientation and 0.1 rad for
        /// position.
        /// </summary>
        public IPosePair WithOffsets(bool isOrientationInHeadSpace = true, bool isPositionAlignedToHeadSpace = false)
        {
            var position = Position.GetValueOrDefault(Vector3.Zero);
            var orientation = Orientation.GetValueOrDefault(Quaternion.Identity);
            var orientationOffsetYaw = Router.Instance.Tracking.ApiYawOffset;

            if (isOrientationInHeadSpace)
            {
                orientationOffsetYaw += Router.Instance.Tracking.RecenterYawOffset;
            }
            
            var newOrientation = Quaternion.RotationYawPitchRoll(orientationOffsetYaw, 0f, 0f) * orientation;
            var positionOffsetYaw = isPositionAlignedToHeadSpace
                                         ? Router.Instance.Tracking.ApiYawOffset + Router.Instance.Tracking.RecenterYawOffset
                                         : Router.Instance.Tracking.ApiYawOffset;
            var newPosition = Math3D.QuatMulVector(Quaternion.RotationYawPitchRoll(positionOffsetYaw, 0f, 0f), position);

            return new PosePair(newOrientation, newPosition);
        }

        /// <summary>
        /// ToTrackingPacket reuses this array, so every packet built from this instance shares it
        /// and a later call overwrites the bytes of the earlier packet.
        /// </summary>
        byte[] packetBuffer = null;
        /// <summary>
        /// Applies the rotation, sets the translation, then transposes. The 16 floats come out
        /// column by column with the translation at indices 3, 7 and 11, which is the layout
        /// ConvertPoseIntoPosePair reads back.
        /// </summary>
        public float[] ToColumnMajorFlattenArray()
        {
            var pose = Matrix.Identity;
            
            if (Orientation != null)
                pose *= Matrix.RotationQuaternion(Orientation.Value);

            if (Position != null)
                pose.TranslationVector = Position.Value;

            pose.Transpose();
            return pose.ToArray();
        }

        public Packet ToTrackingPacket()
        {
            // Allocated once. Bytes 0 to 27 get seven floats: quaternion X, Y, Z, W, then position
            // X, Y, Z. Bytes 28 to 31 hold the Int32 4, written only here.
            if (packetBuffer == null)
            {
                packetBuffer = new byte[32];
                Array.Copy(BitConverter.GetBytes(4), 0, packetBuffer, 28, 4);
            }
            
            var quat = Orientation.GetValueOrDefault(Quaternion.Identity);
            var pos = Position.GetValueOrDefault(Vector3.Zero);
            var arr = new[] { quat.X, quat.Y, quat.Z, quat.W, pos.X, pos.Y, pos.Z };
            
            Buffer.BlockCopy(arr, 0, packetBuffer, 0, 28);
            
            return new Packet(PacketType.HeadOrientation, packetBuffer);
        }

        /// <summary>
        /// Accepts a 64-byte 4x4 matrix or a 36-byte 3x3 matrix stored column by column; any other
        /// length, such as 48 bytes, throws.
        /// </summary>
        private static PosePair ConvertPoseIntoPosePair(byte[] columnMajorPoseArray)
        {
            var is9MatrixConversion = columnMajorPoseArray.Length == 36;
            Matrix translationPose;
            if (columnMajorPoseArray.Length == 64)
            {
                float[] buffer16 = Buffers.Rent(16);
                
                Buffer.BlockCopy(columnMajorPoseArray, 0, buffer16, 0, 64);
                // Transposes into SharpDX's row layout, so floats 3, 7 and 11 land in M41 to M43,
                // the translation row.
                translationPose = new Matrix(
                    buffer16[0], buffer16[4], buffer16[8], buffer16[12],
                    buffer16[1], buffer16[5], buffer16[9], buffer16[13],
                    buffer16[2], buffer16[6], buffer16[10], buffer16[14],
                    buffer16[3], buffer16[7], buffer16[11], buffer16[15]);
                
                Buffers.Return(buffer16);
            }
            else if (is9MatrixConversion)
            {
                float[] buffer9 = Buffers.Rent(9);
                Buffer.BlockCopy(columnMajorPoseArray, 0, buffer9, 0, 36);
                
                // A 3x3 matrix has no translation, so the last row and column come from identity
                // and the position decodes as zero.
                translationPose = new Matrix(
                    buffer9[0], buffer9[3], buffer9[6], 0,
                    buffer9[1], buffer9[4], buffer9[7], 0,
                    buffer9[2], buffer9[5], buffer9[8], 0,
                    0,          0,          0,          1);
                
                Buffers.Return(buffer9);
            }
            else
            {
                throw new ArgumentException("Unrecognized pose matrix - length (B): " + columnMajorPoseArray.Length);
            }

            return new PosePair(Quaternion.RotationMatrix(translationPose), translationPose.TranslationVector);
        }
        
        /// <summary>
        /// Each decode hands its rented arrays back right after copying their floats out.
        /// </summary>
        private static ArrayPool<float> Buffers => ArrayPool<float>.Shared;
        
        /// <summary>
        /// Example output: "R: 0.000, 0.000, 0.000, 1.000 | P: n/a".
        /// </summary>
        public override string ToString()
        {
            string orientation;
            if (Orientation == null)
            {
                orientation = "R: n/a";
            } else
            {
                orientation = $"R: {Orientation.Value.X:F3}," +
                              $" {Orientation.Value.Y:F3}," +
                              $" {Orientation.Value.Z:F3}," +
                              $" {Orientation.Value.W:F3}";
            }

            string position = Position != null ? $"P: {Position.Value.X:F3}," +
                                                 $" {Position.Value.Y:F3}," +
                                                 $" {Position.Value.Z:F3}"
                                               : $"P: n/a";

            return orientation + " | " + position;
        }
    }
}
