/*
 * Recognises an unreachable identity provider by the marker IDX20803 in the message of the
 * exception or of any exception in its InnerException chain, compared ordinally.
 */
namespace TELTATRO.Identity.Client.SignInRefusal;

internal static class IdentityProviderUnreachable
{
    public static bool Matches(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current.Message.Contains("IDX20803", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
