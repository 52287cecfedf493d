// Stand-in for the SparkPost client library (not served by any registry here): only the members the
// server's EmailServer calls. A transmission is handed on to System.Net.Mail, which writes it as a message
// file into the mail pickup folder named by the server's settings: appSettings "MailPickupFolder", else
// the folder "Mail" in SystemInfo's application folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SparkPost
{
    public enum SendingModes
    {
        Sync
    }

    public class Address
    {
        public string Email { get; set; }
    }

    public class Recipient
    {
        public Address Address { get; set; } = new Address();
    }

    public class Content
    {
        public Address From { get; set; } = new Address();

        public string Subject { get; set; }

        public string Html { get; set; }
    }

    public class Transmission
    {
        public Content Content { get; set; } = new Content();

        public IList<Recipient> Recipients { get; set; } = new List<Recipient>();
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; }
    }

    public class CustomSettings
    {
        public SendingModes SendingMode { get; set; }
    }

    /// <summary>
    /// Sends transmissions by writing each one as a message into the pickup folder.
    /// </summary>
    public class Transmissions
    {
        /// <summary>
        /// The answer is OK only when the message was written; a failure answers InternalServerError.
        /// </summary>
        public Task<Response> Send(Transmission transmission)
        {
            var response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            try
            {
                var folder = ConfigurationManager.AppSettings["MailPickupFolder"];
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(SystemInfo.SystemInfo.Instance.ApplicationDirName, "Mail");
                }
                Directory.CreateDirectory(folder);
                using (var message = new MailMessage())
                using (var smtp = new SmtpClient
                {
                    DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                    PickupDirectoryLocation = folder
                })
                {
                    message.From = new MailAddress(transmission.Content.From.Email);
                    foreach (var recipient in transmission.Recipients)
                    {
                        message.To.Add(new MailAddress(recipient.Address.Email));
                    }
                    message.Subject = transmission.Content.Subject;
                    message.Body = transmission.Content.Html;
                    message.IsBodyHtml = true;
                    smtp.Send(message);
                }
                response.StatusCode = HttpStatusCode.OK;
            }
            catch (Exception)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// The API key is kept but not needed: no mail service is called.
    /// </summary>
    public class Client
    {
        public Client(string apiKey)
        {
            ApiKey = apiKey;
            Transmissions = new Transmissions();
        }

        public string ApiKey { get; }

        public CustomSettings CustomSettings { get; } = new CustomSettings();

        public Transmissions Transmissions { get; }
    }
}
