// Stand-in for the host program's trigger runtime SDK.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoMate.Triggers.Runtime;

public enum HostProcess { Thread }

public class TriggerRuntimeAttribute : Attribute
{
    public TriggerRuntimeAttribute(Type triggerType) { TriggerType = triggerType; }
    public Type TriggerType { get; }
    public Type RuntimeInstance { get; set; }
    public int PollIntervalMs { get; set; }
    public HostProcess Host { get; set; }
}

public class TriggerInstanceChain { }

public class TriggerRuntimeLibrary
{
    public TriggerRuntimeAttribute GetRuntime(Type triggerType)
    {
        return GetType().Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(TriggerInstanceChain)))
            .SelectMany(t => t.GetCustomAttributes(false).OfType<TriggerRuntimeAttribute>())
            .FirstOrDefault(a => a.TriggerType == triggerType);
    }
}

public class TriggerBinder { public string TriggerId { get; set; } }
public class TriggerException : Exception { public TriggerException(string message) : base(message) { } }
public class InstanceInitializedEventArgs : EventArgs { }
public class PollEventArgs : EventArgs { }
public enum EvaluationResult { NotSatisfied, Satisfied }
public class EvaluateConditionEventArgs : EventArgs { public EvaluationResult Status { get; set; } }
public class FiringParameters : Dictionary<string, object> { }

public class TriggerInstance : IDisposable
{
    public event EventHandler<InstanceInitializedEventArgs> Initialized;
    public event EventHandler<EvaluateConditionEventArgs> Evaluating;
    public event EventHandler<PollEventArgs> Poll;
    public event Action<FiringParameters> Fired;
    public event Action<string> Logged;
    public TriggerBinder Binder { get; set; }

    public virtual void Dispose() { }
    public void RaiseInitialized() => Initialized?.Invoke(this, new InstanceInitializedEventArgs());
    public void RaisePoll() => Poll?.Invoke(this, new PollEventArgs());
    protected void Log(string message) => Logged?.Invoke(message);

    protected void FireTrigger(FiringParameters parameters)
    {
        var args = new EvaluateConditionEventArgs();
        Evaluating?.Invoke(this, args);
        if (args.Status == EvaluationResult.Satisfied)
            Fired?.Invoke(parameters);
    }
}
