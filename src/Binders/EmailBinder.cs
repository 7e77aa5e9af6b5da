using System.Collections.Generic;
using AutoMate.Constructs.v11;
using AutoMate.Triggers.Email.Core;
using AutoMate.Triggers.Runtime;

namespace AutoMate.Triggers.Email.Binders
{
    /// <summary>
    /// The trigger's saved settings and filters.
    /// </summary>
    public class EmailBinder : TriggerBinder
    {
        public GetEmailProtocol ProtocolType { get; set; }
        public string EmailAddress { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string CurrentFolder { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Authority { get; set; }
        public List<EmailFilter> EmailFilters { get; set; } = new List<EmailFilter>();

        public void Save(EmailTriggerConstruct construct)
        {
            construct.ID = TriggerId;
            construct.ProtocolType = ProtocolType;
            construct.EmailAddress = EmailAddress;
            construct.Server = Server;
            construct.Port = Port;
            construct.UserName = UserName;
            construct.Password = Password;
            construct.CurrentFolder = CurrentFolder;
            construct.ClientId = ClientId;
            construct.ClientSecret = ClientSecret;
            construct.Authority = Authority;
        }
    }
}
