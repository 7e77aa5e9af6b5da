namespace AutoMate.Triggers.Email.Triggers
{
    /// <summary>
    /// The email trigger type, for which EmailInstanceChain registers the runtime.
    /// </summary>
    public class EmailTrigger
    {
    }
}
