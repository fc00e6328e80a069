/*
 * Contact-form request with sender, subject, body and a captcha value.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class ContactDTO
    {
        public string From { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string Captcha { get; set; }
    }
}
