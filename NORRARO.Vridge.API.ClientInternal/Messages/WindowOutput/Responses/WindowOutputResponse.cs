/*
 * Describes a window output reply: a required code, plus width, height and texture format, which
 * only the texture-specs constructor fills. The bool constructor maps true to SendingNewFrame and
 * false to Error. The code constructor leaves the sizes at 0, for example for
 * TextureSpecsNotAvailableYet.
 */
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses
{
    [ProtoContract]
    public class WindowOutputResponse
    {
        /// <summary>
        /// IsRequired makes Code always written, even when it holds the enum's default value.
        /// </summary>
        [ProtoMember(1, IsRequired = true)] public WindowOutputResponseCode Code;
        [ProtoMember(2)] public uint Width;
        [ProtoMember(3)] public uint Height;
        [ProtoMember(4)] public uint TexFormat;

        public WindowOutputResponse(bool isOk)
        {
            Code = isOk ? WindowOutputResponseCode.SendingNewFrame : WindowOutputResponseCode.Error;
        }

        public WindowOutputResponse(uint width, uint height, uint texFormat)
        {
            Width = width;
            Height = height;
            TexFormat = texFormat;
            Code = WindowOutputResponseCode.SendingTextureSpecs;
        }

        public WindowOutputResponse(WindowOutputResponseCode code)
        {
            Code = code;
        }

        private WindowOutputResponse()
        {
        } // Serialization only
    }
}
