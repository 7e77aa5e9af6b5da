/*
 * Holds one email trigger's settings and filter list, and copies the settings into the host's
 * EmailTriggerConstruct. Save reflects over each public property of the construct and reads the
 * binder property of the same name, except that the construct's ID comes from the inherited
 * TriggerId.
 */
using System.Collections.Generic;
using AutoMate.Constructs.v11;
using AutoMate.Triggers.Email.Core;
using AutoMate.Triggers.Runtime;

namespace AutoMate.Triggers.Email.Binders
{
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
            // A construct property with no binder property of that name makes GetProperty return
            // null, and the loop then throws NullReferenceException.
            foreach (var property in typeof(EmailTriggerConstruct).GetProperties())
                property.SetValue(construct, GetType().GetProperty(property.Name == "ID" ? "TriggerId" : property.Name).GetValue(this));
        }
    }
}
