namespace EvmeRen.Services.Core;

/// <summary>
/// Opens the store pages that the program links to directly; registered with the core services at
/// start-up.
/// </summary>
public sealed class DirectStoreHandler
{
}
