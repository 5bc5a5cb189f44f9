/*
 * Recipient, subject and text of a notification mail; the notification test posts these as form
 * fields.
 */
namespace Application.DTOs
{
    public class MailBox
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
