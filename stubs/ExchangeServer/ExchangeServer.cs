// Stand-in for an Exchange server and the sign-in service that issues its OAuth tokens, which
// can't be had here: it answers what stubs/Ews sends, on http://localhost:PORT/.
// Start: ExchangeServer.exe PORT MAILBOX USER PASSWORD TOKEN_LIFETIME_SECONDS
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MimeKit;

namespace Stubs
{
    public class ExchangeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _tokenExpiries = new Dictionary<string, DateTime>();
        private readonly string _mailbox;
        private readonly string _basicAuthorization;
        private readonly int _tokenLifetimeSeconds;

        /// <summary>
        /// Serves MAILBOX: a subfolder a mail folder, an .eml file a message, named by its item id
        /// and received at its last write time.
        /// </summary>
        public ExchangeServer(int port, string mailbox, string userName, string password, int tokenLifetimeSeconds)
        {
            _mailbox = mailbox;
            _basicAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            _tokenLifetimeSeconds = tokenLifetimeSeconds;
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

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var status = 200;
                var body = "";
                var authorization = context.Request.Headers["Authorization"] ?? "";
                DateTime expiry;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/oauth2/v2.0/token"))
                {
                    var token = Guid.NewGuid().ToString("N");
                    _tokenExpiries[token] = DateTime.UtcNow.AddSeconds(_tokenLifetimeSeconds);
                    body = $"{{\"token_type\":\"Bearer\",\"expires_in\":{_tokenLifetimeSeconds},\"access_token\":\"{token}\"}}";
                }
                else if (authorization != _basicAuthorization
                         && !(authorization.StartsWith("Bearer ") && _tokenExpiries.TryGetValue(authorization.Substring(7), out expiry) && expiry > DateTime.UtcNow))
                {
                    status = 401;
                }
                else
                {
                    try
                    {
                        body = string.Join("\n", Directory.GetFiles(Path.Combine(_mailbox, context.Request.QueryString["folder"]), "*.eml").Select(ToLine));
                    }
                    catch (IOException)
                    {
                        status = 404;
                    }
                }

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string ToLine(string path)
        {
            var message = MimeMessage.Load(path);
            return string.Join("\t", Path.GetFileNameWithoutExtension(path), message.MessageId, message.Subject,
                               message.From, message.To, File.GetLastWriteTime(path).ToString("o"));
        }
    }
}
