/*
 * Sends one HTML mail per call over SMTP. The sender, host, port and optional password come from
 * the MailSettings configuration section, which is read once at construction.
 */
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Application.Interfaces;
using Microsoft.Extensions.Configuration;

namespace Application.ExternalServices
{
    public class MailService : IMailService
    {
        private readonly IConfigurationSection _settings;

        public MailService(IConfiguration config)
        {
            _settings = config.GetSection("MailSettings");
        }

        public async Task SendEmailAsync(string toEmail, string subject, string body)
        {
            using var message = new MailMessage(new MailAddress(_settings["Mail"], _settings["DisplayName"]), new MailAddress(toEmail))
            {
                Subject = subject,
                Body = body,
                IsBodyHtml = true
            };
            // int.Parse throws if Port is missing or not a number.
            using var smtp = new SmtpClient(_settings["Host"], int.Parse(_settings["Port"]));
            // SSL and login are switched on only when a Password is configured; without one, the
            // mail is sent unauthenticated.
            if (!string.IsNullOrEmpty(_settings["Password"]))
            {
                smtp.EnableSsl = true;
                smtp.Credentials = new NetworkCredential(_settings["Mail"], _settings["Password"]);
            }
            await smtp.SendMailAsync(message);
        }
    }
}
