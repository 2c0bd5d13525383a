// Stand-in for the DirectWrite bindings (Vortice.DirectWrite), kept in the Vortice.Direct2D1
// stand-in since no registry here serves them. Text rendering is not rebuilt: creating the factory fails
// with NotSupportedException, which the project's callers catch.
using Vortice.Direct2D1;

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
