namespace EvmeRen.Services.Core;

/// <summary>
/// The engine behind the library's taste profile; registered at start-up.
/// </summary>
public sealed class GeminiDnaEngine
{
}
