namespace EvmeRen.Services.Core;

/// <summary>
/// The shared resources of the library's layouts; registered at start-up.
/// </summary>
public sealed class FormationResourceManager
{
}
