using System.Collections.Generic;
using AutoMate.Triggers.Email.Core;

namespace AutoMate.Triggers.Email.Clients
{
    /// <summary>
    /// Reads the construct's CurrentFolder from one kind of mail server.
    /// </summary>
    public interface IGetEmail
    {
        void Connect();

        /// <summary>
        /// The messages that match every filter, each with the keys SequenceNumber,
        /// InternetMessageId, Subject, From, To and DateReceived (local time).
        /// </summary>
        List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters);
    }
}
