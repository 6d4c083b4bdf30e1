namespace IxvaVel.ComponetModels;

/// <summary>
/// The first word of the Authorization header.
/// </summary>
public enum AuthenticationUserTypes
{
    Ssid = 1,
    Jwt = 2
}
