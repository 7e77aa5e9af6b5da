// Stand-in for the EWS Managed API, which no registry here serves: only the members that the
// plug-in calls. It asks Url for a folder's messages with a plain HTTP GET (?folder=NAME) and
// reads a plain answer: one message a line, its fields separated by tabs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeCredentials
    {
        internal ExchangeCredentials(string authorization)
        {
            Authorization = authorization;
        }

        internal string Authorization { get; }
    }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string userName, string password)
            : base("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)))
        {
        }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) : base("Bearer " + token)
        {
        }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class EmailMessage
    {
        public string Id { get; set; }
        public string InternetMessageId { get; set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public DateTime DateTimeReceived { get; set; }
    }

    public class ExchangeService
    {
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }

        /// <summary>
        /// The messages of a folder; an HTTP failure throws ServiceRequestException with its status,
        /// as in "(401) Unauthorized".
        /// </summary>
        public List<EmailMessage> FindItems(string folderName)
        {
            string answer;
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.Authorization] = Credentials.Authorization;
                web.QueryString["folder"] = folderName;
                try
                {
                    answer = web.DownloadString(Url);
                }
                catch (WebException ex)
                {
                    throw new ServiceRequestException("The request failed. " + ex.Message, ex);
                }
            }

            return answer.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Select(fields => new EmailMessage
                {
                    Id = fields[0],
                    InternetMessageId = fields[1],
                    Subject = fields[2],
                    From = fields[3],
                    To = fields[4],
                    DateTimeReceived = DateTime.Parse(fields[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                })
                .ToList();
        }
    }
}
