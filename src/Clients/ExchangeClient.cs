/*
 * Reads an Exchange folder through ExchangeService and turns each item into the dictionary shape
 * that WebdavClient.ToMessage builds, so WebdavClient.Matching can apply the same filters. Connect
 * chooses credentials: a bearer token for ExchangeOnline, user name and password for any other
 * protocol. It then runs one FindItems so that a bad login or a missing folder throws from
 * Connect. GetAllMessages fetches the whole folder again on every call.
 */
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
    /// Reads Exchange On-Premises with UserName and Password, or Exchange Online with a token from
    /// Authority; Server is the EWS URL.
    /// </summary>
    public class ExchangeClient : IGetEmail
    {
        private readonly EmailTriggerConstruct _emailConstruct;
        private readonly ExchangeService _exchangeService;

        public ExchangeClient(EmailTriggerConstruct emailConstruct)
        {
            _emailConstruct = emailConstruct;
            // new Uri throws when the client is built if Server is null or not an absolute URL.
            _exchangeService = new ExchangeService { Url = new Uri(emailConstruct.Server) };
        }

        public void Connect()
        {
            if (_emailConstruct.ProtocolType == GetEmailProtocol.ExchangeOnline)
                RefreshOAuthToken();
            else
                _exchangeService.Credentials = new WebCredentials(_emailConstruct.UserName, _emailConstruct.Password);
            // The result is discarded; the call only proves that the credentials and the folder
            // work.
            _exchangeService.FindItems(_emailConstruct.CurrentFolder);
        }

        /// <summary>
        /// Uses the OAuth 2.0 client-credentials grant, posting the client ID and secret as a form
        /// to Authority's token endpoint. expires_in in the reply is never read, so a fresh token
        /// comes only from calling this again.
        /// </summary>
        public void RefreshOAuthToken()
        {
            using (var web = new WebClient())
            {
                // UploadValues sends a form-encoded POST and throws WebException on an HTTP error
                // status.
                var answer = web.UploadValues(_emailConstruct.Authority + "/oauth2/v2.0/token", new NameValueCollection
                {
                    {"grant_type", "client_credentials"}, {"client_id", _emailConstruct.ClientId},
                    {"client_secret", _emailConstruct.ClientSecret}, {"scope", "https://outlook.office365.com/.default"}
                });
                var token = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(answer));
                // A reply without access_token throws KeyNotFoundException here, and the old
                // credentials stay in place.
                _exchangeService.Credentials = new OAuthCredentials((string)token["access_token"]);
            }
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            // The Exchange item Id fills the SequenceNumber slot that IMAP and POP3 fill with a
            // UID.
            return WebdavClient.Matching(_exchangeService.FindItems(_emailConstruct.CurrentFolder)
                .Select(m => WebdavClient.ToMessage(m.Id, m.InternetMessageId, m.Subject, m.From, m.To, m.DateTimeReceived)), emailFilters);
        }
    }
}
