/*
 * Internal request body that carries an avatar image as PNG bytes.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    class AvatarDTO
    {
        public byte[] ImagePNG { get; set; }
    }
}
