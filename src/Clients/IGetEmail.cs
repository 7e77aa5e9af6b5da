/*
 * Contract for mail readers: connect, then fetch the messages that pass the given filters.
 */
using System.Collections.Generic;
using AutoMate.Triggers.Email.Core;

namespace AutoMate.Triggers.Email.Clients
{
    public interface IGetEmail
    {
        void Connect();

        List<IDictionary<string, object>> GetAllMessages(List<EmailFilter> emailFilters);
    }
}
