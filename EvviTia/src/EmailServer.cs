/*
 * Sends a single HTML email through the SparkPost client, using the key from GVSecurity's security
 * context. Every outcome is reduced to a bool: true only for an HTTP 200 response, false for any
 * other status or any exception, which is logged.
 */
using Utils;
using SparkPost;
using System.Net;
using System;

namespace EvviTia
{
    public class EmailServer
    {
        public bool SendEmail(string to, string subject, string body)
        {
            try
            {
                // This sets a process-wide setting, so it affects every later connection made
                // through ServicePointManager, not just this send.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                bool emailSentSuccessfully = false;

                Transmission transmission = new Transmission();
                transmission.Content.From.Email = "support@securefiles.example";
                transmission.Content.Subject = subject;
                transmission.Content.Html = body;

                Recipient recipient = new Recipient
                {
                    Address = new Address
                    {
                        Email = to
                    }
                };
                transmission.Recipients.Add(recipient);

                var sparkpost = new Client(GVSecurity.SecurityContext.Instance.EmailKey())
                {
                    CustomSettings =
                    {
                        SendingMode = SendingModes.Sync
                    }
                };

                var response = sparkpost.Transmissions.Send(transmission);

                // Reading Result blocks until the send completes. A faulted task throws here and
                // lands in the catch, which returns false.
                if (response.Result.StatusCode == HttpStatusCode.OK)
                {
                    emailSentSuccessfully = true;
                }

                return emailSentSuccessfully;
            }
            catch (Exception ex)
            {
                Utils.Logger.Instance.Log(ex);
                return false;
            }
        }
    }
}
