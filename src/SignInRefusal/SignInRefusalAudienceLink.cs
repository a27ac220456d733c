/*
 * An OtherAudiences entry: a user in Role is pointed to this portal, and PortalURL must be an
 * absolute https address when the feature is enabled.
 */
namespace TELTATRO.Identity.Client.SignInRefusal;

public class SignInRefusalAudienceLink
{
    public string Role { get; set; } = string.Empty;

    public string AudienceName { get; set; } = string.Empty;

    public string PortalName { get; set; } = string.Empty;

    public string PortalURL { get; set; } = string.Empty;
}
