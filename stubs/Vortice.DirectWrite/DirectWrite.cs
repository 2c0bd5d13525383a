// Stand-in for the DirectWrite bindings (Vortice.DirectWrite), which
// no registry here serves. Text rendering is not rebuilt: creating the factory fails
// with NotSupportedException, which the project's callers catch.

namespace Vortice.DirectWrite;

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType) where T : IDWriteFactory =>
        throw StandIn.NotAvailable("DirectWrite");
}

public enum FactoryType { Shared, Isolated }

public enum FontWeight { Normal = 400 }

public enum FontStyle { Normal }

public enum FontStretch { Normal = 5 }

public enum TextAlignment { Leading, Trailing, Center, Justified }

public enum ParagraphAlignment { Near, Far, Center }

public class IDWriteFactory : StandIn
{
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, object? fontCollection, FontWeight fontWeight,
        FontStyle fontStyle, FontStretch fontStretch, float fontSize) => throw NotAvailable("DirectWrite");
}

public class IDWriteTextFormat : StandIn
{
    public TextAlignment TextAlignment { get; set; }
    public ParagraphAlignment ParagraphAlignment { get; set; }
}

public abstract class StandIn : IDisposable
{
    public void Dispose() { }

    internal static NotSupportedException NotAvailable(string api) =>
        new(api + " is not available: Vortice.DirectWrite here is a stand-in that draws nothing.");
}
