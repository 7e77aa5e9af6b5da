// Stand-in for an Exchange server and its token service: ExchangeServer.exe PORT MAILBOX USER PASSWORD
// TOKEN_SECONDS serves MAILBOX/FOLDER/ID.eml, received at its last write time, to stubs/Ews.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MimeKit;

namespace Stubs;

public class ExchangeServer
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, DateTime> _tokenExpiries = new Dictionary<string, DateTime>();
    private readonly string _mailbox, _basicAuthorization;
    private readonly int _tokenSeconds;

    public ExchangeServer(int port, string mailbox, string user, string password, int tokenSeconds)
    {
        _mailbox = mailbox;
        _basicAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        _tokenSeconds = tokenSeconds;
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int TokensIssued => _tokenExpiries.Count;

    public static void Main(string[] args)
    {
        new ExchangeServer(int.Parse(args[0]), args[1], args[2], args[3], int.Parse(args[4]));
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        while (true)
        {
            var context = _listener.GetContext();
            var authorization = context.Request.Headers["Authorization"] ?? "";
            var folder = Path.Combine(_mailbox, context.Request.QueryString["folder"] ?? "");
            var body = "";
            DateTime expiry;
            if (context.Request.Url.AbsolutePath.EndsWith("/oauth2/v2.0/token"))
            {
                // Any request to this path gets a fresh token in this stub, whatever grant_type,
                // client_id or client_secret it carries. A real OAuth 2.0 token endpoint rejects a
                // client whose credentials it does not accept.
                var token = Guid.NewGuid().ToString("N");
                _tokenExpiries[token] = DateTime.Now.AddSeconds(_tokenSeconds);
                body = $"{{\"access_token\":\"{token}\",\"expires_in\":{_tokenSeconds}}}";
            }
            else if (authorization != _basicAuthorization && !(_tokenExpiries.TryGetValue(authorization.Replace("Bearer ", ""), out expiry) && expiry > DateTime.Now))
                context.Response.StatusCode = 401;
            else if (!Directory.Exists(folder))
                context.Response.StatusCode = 404;
            else
                body = string.Join("\n", Directory.GetFiles(folder, "*.eml").Select(path =>
                {
                    var m = MimeMessage.Load(path);
                    return string.Join("\t", Path.GetFileNameWithoutExtension(path), m.MessageId, m.Subject, m.From, m.To, File.GetLastWriteTime(path).ToString("o"));
                }));
            context.Response.Close(Encoding.UTF8.GetBytes(body), false);
        }
    }
}
