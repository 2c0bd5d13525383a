namespace EvmeRen.Services.Core;

/// <summary>
/// The library database, registered with the core services at start-up; the library itself is read
/// and written by the data services it holds.
/// </summary>
public sealed class DatabaseService
{
}
