namespace EvmeRen.Services.Retro;

/// <summary>What the user chose in the resume popup for an import that was interrupted.</summary>
public enum RomResumeChoice { Resume, StopAdding, Discard }
