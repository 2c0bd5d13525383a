namespace EvmeRen.Services.Career;

/// <summary>Event keys of the interaction score that the settings report to the challenges.</summary>
public enum IntScore
{
    CustomizeColor,
}
