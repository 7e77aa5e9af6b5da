// Stand-in for the EWS Managed API: GET Url?folder=NAME answers a message a line, fields tab-separated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data;

public class ExchangeCredentials
{
    internal string Authorization;
}

public class WebCredentials : ExchangeCredentials
{
    public WebCredentials(string user, string password)
    {
        Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }
}

public class OAuthCredentials : ExchangeCredentials
{
    public OAuthCredentials(string token) { Authorization = "Bearer " + token; }
}

public class ServiceRequestException : Exception
{
    public ServiceRequestException(string message) : base(message) { }
}

public class EmailMessage
{
    /// <summary>
    /// Every field is a string in this stub. In the EWS Managed API, Id is an ItemId and From is an
    /// EmailAddress. Recipients come from ToRecipients, an EmailAddressCollection, and there is no
    /// To member.
    /// </summary>
    public string Id, InternetMessageId, Subject, From, To;
    public DateTime DateTimeReceived;
}

public class ExchangeService
{
    public Uri Url { get; set; }
    public ExchangeCredentials Credentials { get; set; }

    /// <summary>Throws ServiceRequestException on an HTTP failure, as "(401) Unauthorized".</summary>
    public List<EmailMessage> FindItems(string folderName)
    {
        using (var web = new WebClient { Encoding = Encoding.UTF8 })
        {
            web.Headers[HttpRequestHeader.Authorization] = Credentials.Authorization;
            web.QueryString["folder"] = folderName;
            try
            {
                return web.DownloadString(Url).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split('\t'))
                    .Select(f => new EmailMessage { Id = f[0], InternetMessageId = f[1], Subject = f[2], From = f[3], To = f[4], DateTimeReceived = DateTime.Parse(f[5]) })
                    .ToList();
            }
            catch (WebException ex)
            {
                throw new ServiceRequestException("The request failed. " + ex.Message);
            }
        }
    }
}
