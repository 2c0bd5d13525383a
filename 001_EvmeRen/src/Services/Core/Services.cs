namespace EvmeRen.Services.Core;

/// <summary>
/// Static door to the program's one service registry, <see cref="App.Services"/>, for code that
/// registers or resolves services without going through App (the layered start-up registration).
/// </summary>
public static class Services
{
    public static void RegisterService<T>(T service) where T : class => App.Services.RegisterService(service);

    public static T? GetService<T>() where T : class => App.Services.GetService<T>();
}
