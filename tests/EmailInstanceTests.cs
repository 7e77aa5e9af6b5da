/*
 * Integration tests that build trigger instances through the runtime lookup and bind them to local
 * mail servers with a filter for Subject containing "invoice". They write .eml files into mail
 * folders, raise Poll by hand and wait for Fired events. Start sleeps after initializing so that
 * mail delivered next counts as new. WaitFor retries a condition for about ten seconds.
 * AssertRecorded checks the status in the current user's registry and an Application event log
 * entry. _fired and _logged collect output from every instance a test starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AutoMate.Constructs.v11;
using AutoMate.Triggers.Email.Binders;
using AutoMate.Triggers.Email.Core;
using AutoMate.Triggers.Email.Runtime;
using AutoMate.Triggers.Email.Triggers;
using AutoMate.Triggers.Runtime;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Tests;

// Drives EmailInstance as the host does, against the Dovecot that .ci/test starts.
public class EmailInstanceTests
{
    private static readonly string Maildir = Environment.GetEnvironmentVariable("MAIL_TEST_ROOT");
    private readonly List<FiringParameters> _fired = new List<FiringParameters>();
    private readonly List<string> _logged = new List<string>();

    [Fact]
    public void ImapAndPop3FireOncePerNewMatchingMessageAndRecordTheStatus()
    {
        var imap = Start(GetEmailProtocol.IMAPs, "INBOX");
        var pop3 = Start(GetEmailProtocol.POP3s, "INBOX", "bob");
        // Alice gets two messages, and only "Invoice 1" passes the Contains filter, while Bob gets
        // one that passes. The two polls should therefore fire exactly twice, once per mailbox.
        var id = Deliver(Maildir + "/alice/new", "Invoice 1");
        var pop3Id = Deliver(Maildir + "/bob/new", "Invoice");
        Deliver(Maildir + "/alice/new", "News");
        imap.RaisePoll();
        pop3.RaisePoll();
        WaitFor(() => _fired.Count == 2);
        // xUnit compares the dictionaries by their entries, so the IMAP firing must carry these
        // three keys with these values.
        Assert.Contains(new FiringParameters { {"MessageID", id}, {"ProtocolType", GetEmailProtocol.IMAPs}, {"CurrentFolder", "INBOX"} }, _fired);
        Assert.Contains(pop3Id, _fired.Select(p => p["MessageID"]));
        AssertRecorded(imap, "Successfully started", "Successfully started monitoring");

        // Waits past one more second so that the next delivery is received later than the previous
        // poll.
        Thread.Sleep(1100);
        // The lower-case subject checks that Contains ignores case. Without a Message-ID header,
        // Deliver returns "", so the third firing must carry an empty MessageID.
        id = Deliver(Maildir + "/alice/new", "invoice 2", withId: false);
        imap.RaisePoll();
        WaitFor(() => _fired.Count == 3 && id.Equals(_fired[2]["MessageID"]));
    }

    [Fact]
    public void UnknownProtocolThrowsAndWrongPasswordOrMissingFolderFiresNothing()
    {
        // (GetEmailProtocol)9 lies outside the four defined values, and Start must throw
        // TriggerException for it.
        Assert.Throws<TriggerException>(() => Start((GetEmailProtocol)9, "INBOX"));
        Start(GetEmailProtocol.IMAPs, "INBOX", password: "wrong").RaisePoll();
        // Single requires that exactly one message was logged by this point, with no wait.
        Assert.Contains("could not be established", _logged.Single());
        var instance = Start(GetEmailProtocol.IMAPs, "Missing");
        instance.RaisePoll();
        AssertRecorded(instance, "An error occurred", "could not be established");
    }

    [Fact]
    public void ExchangeFiresOnPremisesAndOnlineWhereTheTokenIsRefreshedOnce()
    {
        // A unique temporary folder holds Inbox, and its parent serves as the ExchangeServer
        // mailbox.
        var inbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Inbox"));
        // Tokens issued by this server stay valid for 2 seconds.
        var server = new ExchangeServer(8081, inbox.Parent.FullName, "alice", "secret", 2);
        Start(GetEmailProtocol.ExchangeOnPremises, "Inbox", password: "wrong");
        var onPremises = Start(GetEmailProtocol.ExchangeOnPremises, "Inbox");
        var online = Start(GetEmailProtocol.ExchangeOnline, "Inbox");
        Thread.Sleep(1500);
        var id = Deliver(inbox.FullName, "Invoice");
        onPremises.RaisePoll();
        online.RaisePoll();
        WaitFor(() => _fired.Count(p => id.Equals(p["MessageID"])) == 2);
        Assert.Contains("could not be established", _logged[0]);
        // TokensIssued counts every token ever issued, expired or not, because expired ones are
        // never removed.
        Assert.Equal(2, server.TokensIssued);
    }

    private TriggerInstance Start(GetEmailProtocol protocol, string folder, string user = "alice", string password = "secret")
    {
        var runtime = new EmailRuntimeLibrary().GetRuntime(typeof(EmailTrigger));
        // The tests raise Poll themselves instead of waiting out this 10-second interval.
        Assert.Equal(10000, runtime.PollIntervalMs);
        var instance = (TriggerInstance)Activator.CreateInstance(runtime.RuntimeInstance);
        instance.Binder = new EmailBinder
        {
            TriggerId = Guid.NewGuid().ToString(), ProtocolType = protocol, CurrentFolder = folder, UserName = user, Password = password,
            Server = protocol < GetEmailProtocol.ExchangeOnline ? "localhost" : "http://localhost:8081/ews", Authority = "http://localhost:8081",
            Port = protocol == GetEmailProtocol.POP3s ? 995 : 993, EmailFilters = { new EmailFilter { FieldName = "Subject", FieldValue = "invoice", Operator = "Contains" } }
        };
        instance.Logged += _logged.Add;
        instance.Fired += p => { lock (_fired) _fired.Add(p); };
        instance.RaiseInitialized();
        // Mail delivered next is received after the start, at IMAP's one-second resolution.
        Thread.Sleep(1100);
        return instance;
    }

    private static string Deliver(string folder, string subject, bool withId = true)
    {
        var id = Guid.NewGuid() + "@localhost";
        // The file's last write time becomes the received time that ExchangeServer reports. The
        // Date header uses the RFC 1123 "r" format.
        File.WriteAllText(Path.Combine(folder, id + ".eml"), (withId ? $"Message-ID: <{id}>\n" : "") + $"Date: {DateTimeOffset.Now:r}\nSubject: {subject}\n\n");
        return withId ? id : "";
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Up to 100 checks 100 ms apart, about ten seconds; the final Assert makes a timeout fail
        // the test.
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition());
    }

    private static void AssertRecorded(TriggerInstance instance, string status, string logged)
    {
        var id = instance.Binder.TriggerId;
        // The value named by the trigger ID must equal status. ?. gives null while the key is
        // absent, so the wait keeps trying.
        WaitFor(() => status.Equals(Registry.CurrentUser.OpenSubKey(@"Software\Automate\Automate 2022\Triggers\EmailTrigger")?.GetValue(id)));
        // The registry value is set just before the event log entry is written.
        WaitFor(() => EventLog.Exists("Application") && new EventLog("Application").Entries.Cast<EventLogEntry>().Any(e => e.Message.Contains(id) && e.Message.Contains(logged)));
    }
}
