using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using AutoMate.Triggers.Email.Binders;
using AutoMate.Triggers.Email.Runtime;
using AutoMate.Triggers.Email.Triggers;
using AutoMate.Triggers.Runtime;

namespace Example
{
    /// <summary>
    /// Does the host's part for one trigger whose saved settings are in the XML file named on the
    /// command line: starts its runtime, then polls it and prints what it logs and fires.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            EmailBinder binder;
            using (var file = File.OpenRead(args[0]))
                binder = (EmailBinder)new XmlSerializer(typeof(EmailBinder)).Deserialize(file);

            var runtime = new EmailRuntimeLibrary().GetRuntime(typeof(EmailTrigger));
            var instance = (TriggerInstance)Activator.CreateInstance(runtime.RuntimeInstance);
            instance.Binder = binder;
            instance.Logged += Console.WriteLine;
            instance.Fired += parameters => Console.WriteLine("Fired: " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
            instance.RaiseInitialized();

            while (true)
            {
                Thread.Sleep(runtime.PollIntervalMs);
                instance.RaisePoll();
            }
        }
    }
}
