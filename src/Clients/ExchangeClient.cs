using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using AutoMate.Constructs.v11;
using AutoMate.Triggers.Email.Core;
using Microsoft.Exchange.WebServices.Data;

namespace AutoMate.Triggers.Email.Clients
{
    /// <summary>
    /// Reads mail from Exchange On-Premises (user name and password) or Exchange Online (an OAuth
    /// token from Authority); Server is the EWS URL.
    /// </summary>
    public class ExchangeClient : IGetEmail
    {
        private const string EWS_SCOPE = "https://outlook.office365.com/.default";
        private readonly EmailTriggerConstruct _emailConstruct;
        private readonly ExchangeService _exchangeService;

        public ExchangeClient(EmailTriggerConstruct emailConstruct)
        {
            _emailConstruct = emailConstruct;
            _exchangeService = new ExchangeService { Url = new Uri(emailConstruct.Server) };
        }

        public void Connect()
        {
            if (_emailConstruct.ProtocolType == GetEmailProtocol.ExchangeOnline)
                RefreshOAuthToken();
            else
                _exchangeService.Credentials = new WebCredentials(_emailConstruct.UserName, _emailConstruct.Password);

            _exchangeService.FindItems(_emailConstruct.CurrentFolder);
        }

        /// <summary>
        /// Asks Authority for a new token with the client-credentials grant.
        /// </summary>
        public void RefreshOAuthToken()
        {
            using (var web = new WebClient())
            {
                var answer = web.UploadValues(_emailConstruct.Authority + "/oauth2/v2.0/token", new NameValueCollection
                {
                    {"grant_type", "client_credentials"},
                    {"client_id", _emailConstruct.ClientId},
                    {"client_secret", _emailConstruct.ClientSecret},
                    {"scope", EWS_SCOPE}
                });
                var token = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(answer));
                _exchangeService.Credentials = new OAuthCredentials((string)token["access_token"]);
            }
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            return _exchangeService.FindItems(_emailConstruct.CurrentFolder)
                .Select(item => WebdavClient.ToMessage(item.Id, item.InternetMessageId, item.Subject, item.From, item.To, item.DateTimeReceived.ToLocalTime()))
                .Where(message => emailFilters.All(filter => filter.Matches(message)))
                .ToList();
        }
    }
}
