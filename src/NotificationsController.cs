/*
 * Sends a notification email from a posted form. On every request the notification template is
 * read from the content root, its [MESSAGE] placeholder is filled with the form's message, and the
 * result is mailed to the form's recipient with the form's subject. The success text is returned
 * once SendEmailAsync completes, and exceptions from reading or sending are not caught here.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Application.DTOs;
using Application.ExternalServices;
using Application.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace API.Controllers
{
	[ApiController]
	[Route("api/[controller]")]    
	public class NotificationsController: ControllerBase
	{
        readonly IWebHostEnvironment _env;
        readonly IConfiguration _conf;
        readonly IMailService _mailService;
        private readonly HttpClient client = new HttpClient();

        public NotificationsController(IWebHostEnvironment wenvironment, IConfiguration config,
                                      IMailService mailService)
        {
            _env = wenvironment;
            _conf = config;
            _mailService = mailService;

        }
        [HttpPost]
        public async Task<IActionResult> Create([FromForm] MailBox model)
        {
            
            string templatePath = Path.Combine(_env.ContentRootPath + "/Mailing/notification.htm");
            string embeddedHTML = System.IO.File.ReadAllText(templatePath) ;
            // A null message removes the placeholder instead of failing.
            string body = embeddedHTML.Replace("[MESSAGE]", model.Message ?? "");
            await _mailService.SendEmailAsync(model.To,
                                                  model.Subject,
                                                  body);

            

            return Ok("Notificacion enviada exitosamente");
        }
	}
}
