using System.Security.Principal;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core;

/// <summary>
/// A titled block of diagnostic text for the staff panel.
/// </summary>
public sealed class StaffDiagnosticSection
{
    public StaffDiagnosticSection(string header, string body)
    {
        Header = header;
        // A blank or whitespace body is shown as "(nothing to show)" so the section is never
        // empty.
        Body = string.IsNullOrWhiteSpace(body) ? "(nothing to show)" : body;
    }

    public string Header { get; }
    public string Body { get; }
}
