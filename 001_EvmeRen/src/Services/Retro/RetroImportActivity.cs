namespace EvmeRen.Services.Retro;

/// <summary>
/// Counts the ROM imports and metadata refreshes that are running. Each job holds the scope that
/// Begin returns until it ends; Changed is raised whenever the count moves, and IsActive is true
/// while any scope is open.
/// </summary>
public sealed class RetroImportActivity
{
    private int _active;

    public event EventHandler? Changed;

    public bool IsActive => Volatile.Read(ref _active) > 0;

    public IDisposable Begin()
    {
        Interlocked.Increment(ref _active);
        Changed?.Invoke(this, EventArgs.Empty);
        return new Scope(this);
    }

    private void End()
    {
        Interlocked.Decrement(ref _active);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Scope(RetroImportActivity owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.End();
        }
    }
}
