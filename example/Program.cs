/*
 * Runs one email trigger outside the host. It finds the runtime registered for EmailTrigger,
 * creates the instance type that runtime names, and fills its binder from XML. It prints logs and
 * firings to the console, raises Initialized once, then raises Poll forever.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using AutoMate.Triggers.Email.Binders;
using AutoMate.Triggers.Email.Runtime;
using AutoMate.Triggers.Email.Triggers;
using AutoMate.Triggers.Runtime;

namespace Example
{
    /// <summary>
    /// Does the host's part for the trigger saved in the XML file named on the command line.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var runtime = new EmailRuntimeLibrary().GetRuntime(typeof(EmailTrigger));
            var instance = (TriggerInstance)Activator.CreateInstance(runtime.RuntimeInstance);
            using (var file = File.OpenRead(args[0]))
                instance.Binder = (EmailBinder)new XmlSerializer(typeof(EmailBinder)).Deserialize(file);
            instance.Logged += Console.WriteLine;
            instance.Fired += parameters => Console.WriteLine("Fired: " + string.Join(", ", parameters));
            instance.RaiseInitialized();
            while (true)
            {
                // The first poll comes one whole interval after start-up, not at once.
                Thread.Sleep(runtime.PollIntervalMs);
                instance.RaisePoll();
            }
        }
    }
}
