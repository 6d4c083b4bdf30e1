namespace IxvaVel.ApiDocs;

/// <summary>
/// The ApiExplorerSettings group names of the controllers; each gets its own API documents.
/// </summary>
public static class ControllerGroupNames
{
    public const string WebApi = "WebApi";

    public static IEnumerable<string> GetAllNames() => new[] { WebApi };
}
