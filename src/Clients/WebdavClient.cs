/*
 * Reads IMAP or POP3 mailboxes over TLS with MailKit. Each message becomes a dictionary of
 * SequenceNumber, InternetMessageId, Subject, From, To and DateReceived that EmailFilter can test.
 * For IMAP, Connect logs in once and keeps the client for later reads. For POP3, Connect only
 * checks the login. GetAllMessages lists the whole folder or mailbox and keeps what passes every
 * filter. ExchangeClient reuses Matching and ToMessage.
 */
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
    /// Reads IMAPs over the connection that Connect opens, and POP3s over a new one each time, since
    /// a POP3 session sees no mail that arrives after it logs in.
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
            // Every value other than POP3s, including the Exchange values, takes the IMAP path.
            if (_emailConstruct.ProtocolType == GetEmailProtocol.POP3s)
                Open(new Pop3Client()).Dispose();
            else
                _imapClient = Open(new ImapClient());
        }

        public List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters)
        {
            return Matching(_emailConstruct.ProtocolType == GetEmailProtocol.POP3s ? ReadPop3() : ReadImap(), emailFilters);
        }

        /// <summary>
        /// Keeps a message only if every filter matches, in the original order. An empty filter
        /// list makes All true, so every message passes. A null list throws ArgumentNullException.
        /// </summary>
        internal static List<IDictionary<string, object>> Matching(IEnumerable<IDictionary<string, object>> messages, List<EmailFilter> emailFilters)
        {
            return messages.Where(message => emailFilters.All(filter => filter.Matches(message))).ToList();
        }

        /// <summary>
        /// A missing Message-ID becomes an empty string, so text filters see "" rather than null. A
        /// null from or to throws NullReferenceException on ToString.
        /// </summary>
        internal static IDictionary<string, object> ToMessage(string sequenceNumber, string internetMessageId, string subject, object from, object to, DateTime dateReceived)
        {
            return new Dictionary<string, object>
            {
                {"SequenceNumber", sequenceNumber}, {"InternetMessageId", internetMessageId ?? string.Empty}, {"Subject", subject},
                {"From", from.ToString()}, {"To", to.ToString()}, {"DateReceived", dateReceived}
            };
        }

        /// <summary>
        /// SslOnConnect needs a port that speaks TLS from the first byte, such as 993 or 995.
        /// Connect and Authenticate throw on failure, so Open returns only a logged-in client.
        /// </summary>
        private T Open<T>(T client) where T : MailService
        {
            client.Connect(_emailConstruct.Server, _emailConstruct.Port, SecureSocketOptions.SslOnConnect);
            client.Authenticate(_emailConstruct.UserName, _emailConstruct.Password);
            return client;
        }

        private IEnumerable<IDictionary<string, object>> ReadImap()
        {
            // Needs Connect to have run with a non-POP3s protocol first, since _imapClient is null
            // until then.
            var folder = _imapClient.GetFolder(_emailConstruct.CurrentFolder);
            folder.Open(FolderAccess.ReadOnly);
            // Fetch(0, -1) asks for every message from the first to the last. DateReceived is the
            // server's internal date in local time, and .Value throws InvalidOperationException
            // when the server sent none.
            return folder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate)
                .Select(m => ToMessage(m.UniqueId.ToString(), m.Envelope.MessageId, m.Envelope.Subject, m.Envelope.From, m.Envelope.To, m.InternalDate.Value.LocalDateTime));
        }

        /// <summary>
        /// DateReceived here comes from each message's Date header, not from a server receive time
        /// as with IMAP.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> ReadPop3()
        {
            // ToList runs the Select before the using block disposes the connection; a lazy result
            // would call GetMessage on a closed client later. GetMessage(i) downloads the whole
            // message at the same index as its UID.
            using (var pop3Client = Open(new Pop3Client()))
                return pop3Client.GetMessageUids().Select((uid, i) =>
                {
                    var m = pop3Client.GetMessage(i);
                    return ToMessage(uid, m.MessageId, m.Subject, m.From, m.To, m.Date.LocalDateTime);
                }).ToList();
        }
    }
}
