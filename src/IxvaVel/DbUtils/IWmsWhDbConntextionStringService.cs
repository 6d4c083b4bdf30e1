using System.Threading.Tasks;

namespace IxvaVel.DbUtils;

/// <summary>
/// Per-request source of the warehouse database connection string, chosen from the signed-in user's
/// selection or access.
/// </summary>
public interface IWmsWhDbConntextionStringService
{
    /// <summary>
    /// Lekérdezi a kérést feldolgozó kapcsolat adatok alapján meghatározzza és visszaadja
    /// a felhasználó aktuálisan kiválasztott vagy
    /// ha a felhasználó nem jogosult több raktárra, akkor az egyik jogosult raktárának a kapcsolat-string-jét.
    /// </summary>
    Task<string> GetCurrentWhConnectionStringAsync();
}
