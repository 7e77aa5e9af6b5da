using System;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Constructs.v11;
using AutoMate.Triggers.Email.Core;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace AutoMate.Triggers.Email.Clients
{
    /// <summary>
    /// Reads mail over IMAPs or POP3s. A POP3 session sees no mail that arrives after it logs in,
    /// so POP3 logs in afresh for each read; IMAP keeps the connection made by Connect.
    /// </summary>
    public class WebdavClient : IGetEmail
    {
        private readonly EmailTriggerConstruct _emailConstruct;
        private ImapClient _imapClient;

        public WebdavClient(EmailTriggerConstruct emailConstruct)
        {
            _emailConstruct = emailConstruct;
        }

        public void Connect()
        {
            if (_emailConstruct.ProtocolType == GetEmailProtocol.POP3s)
                using (var pop3Client = Open(new Pop3Client()))
                    pop3Client.Disconnect(true);
            else
                _imapClient = Open(new ImapClient());
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            var messages = _emailConstruct.ProtocolType == GetEmailProtocol.POP3s ? ReadPop3() : ReadImap();
            return messages.Where(message => emailFilters.All(filter => filter.Matches(message))).ToList();
        }

        /// <summary>
        /// The dictionary that the filters and EmailInstance read.
        /// </summary>
        internal static IDictionary<string, object> ToMessage(string sequenceNumber, string internetMessageId, string subject, object from, object to, DateTime dateReceived)
        {
            return new Dictionary<string, object>
            {
                {"SequenceNumber", sequenceNumber},
                {"InternetMessageId", internetMessageId},
                {"Subject", subject},
                {"From", from.ToString()},
                {"To", to.ToString()},
                {"DateReceived", dateReceived}
            };
        }

        private T Open<T>(T client) where T : MailService
        {
            client.Connect(_emailConstruct.Server, _emailConstruct.Port, SecureSocketOptions.SslOnConnect);
            client.Authenticate(_emailConstruct.UserName, _emailConstruct.Password);
            return client;
        }

        private List<IDictionary<string, object>> ReadImap()
        {
            var folder = _imapClient.GetFolder(_emailConstruct.CurrentFolder);
            folder.Open(FolderAccess.ReadOnly);
            return folder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate)
                .Select(item => ToMessage(item.UniqueId.ToString(), item.Envelope.MessageId, item.Envelope.Subject,
                                          item.Envelope.From, item.Envelope.To, item.InternalDate.Value.LocalDateTime))
                .ToList();
        }

        private List<IDictionary<string, object>> ReadPop3()
        {
            var messages = new List<IDictionary<string, object>>();
            using (var pop3Client = Open(new Pop3Client()))
            {
                var uids = pop3Client.GetMessageUids();
                for (var i = 0; i < uids.Count; i++)
                {
                    var message = pop3Client.GetMessage(i);
                    messages.Add(ToMessage(uids[i], message.MessageId, message.Subject, message.From, message.To, message.Date.LocalDateTime));
                }

                pop3Client.Disconnect(true);
            }

            return messages;
        }
    }
}
