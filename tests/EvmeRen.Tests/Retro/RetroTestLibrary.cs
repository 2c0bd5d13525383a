using System.Reflection;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Tests.Retro;

/// <summary>
/// An IRomLibraryService over a plain list of games for the services that read the library:
/// Games returns the list, AddOrUpdateGameAsync records the game, other members do nothing.
/// </summary>
public class RetroTestLibrary : DispatchProxy
{
    public List<RetroGame> GameList { get; } = new();
    public List<RetroGame> Updated { get; } = new();

    public static (IRomLibraryService Service, RetroTestLibrary Library) Create(params RetroGame[] games)
    {
        var service = Create<IRomLibraryService, RetroTestLibrary>();
        var library = (RetroTestLibrary)(object)service;
        library.GameList.AddRange(games);
        return (service, library);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "get_Games": return GameList;
            case "AddOrUpdateGameAsync": Updated.Add((RetroGame)args![0]!); return Task.CompletedTask;
        }
        if (method.ReturnType == typeof(Task)) return Task.CompletedTask;
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
