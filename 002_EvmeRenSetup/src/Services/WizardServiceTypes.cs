using EvmeRenSetup.ViewModels;

namespace EvmeRenSetup.Services;

/// <summary>Install progress callback: (0..1 overall fraction, status text).</summary>
public delegate void InstallProgress(double fraction, string status);

/// <summary>Which region's terms of service apply.</summary>
public enum TosRegion { Us, Uk, Eu }
