namespace IxvaVel.Buses.Models;

/// <summary>
/// Commands end in Success or Exception, events in Succeed or Failed.
/// </summary>
public enum HandleResultEnum
{
    Success = 1,
    Exception = 2,
    Succeed = 3,
    Failed = 4
}
