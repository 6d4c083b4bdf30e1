/*
 * A ClaimsIdentity whose AccountType is parsed from the "atype" claim on every read. Reading it
 * throws when that claim is missing or does not parse.
 */
using System.Security.Claims;
using IxvaVel.ComponetModels;

namespace IxvaVel.Security;

public class MeldeZoIdentity : ClaimsIdentity
{
    public MeldeZoIdentity(IEnumerable<Claim> claims, string authenticationType) : base(claims, authenticationType)
    {
    }

    /// <summary>
    /// From the "atype" claim.
    /// </summary>
    public AccountType AccountType => Enum.Parse<AccountType>(FindFirst("atype")!.Value);
}
