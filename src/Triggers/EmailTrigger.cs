/*
 * Empty class whose type serves only as the key for finding the trigger's runtime.
 */
namespace AutoMate.Triggers.Email.Triggers
{
    public class EmailTrigger
    {
    }
}
