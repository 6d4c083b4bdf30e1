namespace IxvaVel.EfCore;

/// <summary>
/// Commits the database work of one request.
/// </summary>
public interface IDbContextCommiter
{
    Task CommitAsync();
}
