// Stand-in for the host program's email trigger construct.
namespace AutoMate.Constructs.v11;

public enum GetEmailProtocol { IMAPs, POP3s, ExchangeOnline, ExchangeOnPremises }

public class EmailTriggerConstruct
{
    public string ID { get; set; }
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
}
