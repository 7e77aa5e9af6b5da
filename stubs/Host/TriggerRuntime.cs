// Stand-in for the host program's trigger runtime SDK: only the members that the plug-in and the
// example call. The host itself loads the runtime library, raises Initialized and Poll, and runs
// the task that a firing starts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoMate.Triggers.Runtime
{
    public enum HostProcess
    {
        Thread
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TriggerRuntimeAttribute : Attribute
    {
        public TriggerRuntimeAttribute(Type triggerType)
        {
            TriggerType = triggerType;
        }

        public Type TriggerType { get; }
        public Type RuntimeInstance { get; set; }
        public int PollIntervalMs { get; set; }
        public HostProcess Host { get; set; }
    }

    public class TriggerInstanceChain
    {
    }

    public class TriggerRuntimeLibrary
    {
        /// <summary>
        /// The runtime that a TriggerInstanceChain of the derived library's assembly registers for
        /// the trigger type, or null.
        /// </summary>
        public TriggerRuntimeAttribute GetRuntime(Type triggerType)
        {
            return GetType().Assembly.GetTypes()
                .Where(t => typeof(TriggerInstanceChain).IsAssignableFrom(t))
                .SelectMany(t => t.GetCustomAttributes(typeof(TriggerRuntimeAttribute), false).Cast<TriggerRuntimeAttribute>())
                .FirstOrDefault(a => a.TriggerType == triggerType);
        }
    }

    public class TriggerBinder
    {
        public string TriggerId { get; set; }
    }

    public class TriggerException : Exception
    {
        public TriggerException(string message) : base(message)
        {
        }
    }

    public class InstanceInitializedEventArgs : EventArgs
    {
    }

    public class PollEventArgs : EventArgs
    {
    }

    public enum EvaluationResult
    {
        NotSatisfied,
        Satisfied
    }

    public class EvaluateConditionEventArgs : EventArgs
    {
        public EvaluationResult Status { get; set; }
    }

    public class FiringParameters : Dictionary<string, object>
    {
    }

    public class TriggerInstance : IDisposable
    {
        public event EventHandler<InstanceInitializedEventArgs> Initialized;
        public event EventHandler<EvaluateConditionEventArgs> Evaluating;
        public event EventHandler<PollEventArgs> Poll;

        /// <summary>Hands each firing's parameters to the host.</summary>
        public event Action<FiringParameters> Fired;

        /// <summary>Hands each log line to the host.</summary>
        public event Action<string> Logged;

        public TriggerBinder Binder { get; set; }

        public virtual void Dispose()
        {
        }

        public void RaiseInitialized()
        {
            Initialized?.Invoke(this, new InstanceInitializedEventArgs());
        }

        public void RaisePoll()
        {
            Poll?.Invoke(this, new PollEventArgs());
        }

        protected void Log(string message)
        {
            Logged?.Invoke(message);
        }

        /// <summary>Fires only when the Evaluating handlers leave the status Satisfied.</summary>
        protected void FireTrigger(FiringParameters parameters)
        {
            var args = new EvaluateConditionEventArgs();
            Evaluating?.Invoke(this, args);
            if (args.Status == EvaluationResult.Satisfied)
                Fired?.Invoke(parameters);
        }
    }
}
