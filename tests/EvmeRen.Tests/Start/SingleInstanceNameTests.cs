using Xunit;

namespace EvmeRen.Tests.Start;

/// <summary>The single-instance slot App claims at start, for the real program and for an isolated verify copy.</summary>
public class SingleInstanceNameTests
{
    private const string Normal = "Global\\EvmeRen_SingleInstance_A7F2C9E1";

    [Fact]
    public void IsolatedInstance_GetsANameOfItsOwn_KeyedOnItsFolder()
    {
        Assert.Equal(Normal, SingleInstanceName.Resolve(Normal, false, @"C:\Games\EvmeRen\"));

        string isolated = SingleInstanceName.Resolve(Normal, true, @"C:\Tests\CopyA\");
        Assert.NotEqual(Normal, isolated);
        Assert.Matches(@"^Global\\EvmeRen_SingleInstance_A7F2C9E1_VERIFY_[0-9A-F]{8}$", isolated);
    }

    [Fact]
    public void IsolatedName_IgnoresLetterCase_AndDiffersBetweenFolders()
    {
        string a = SingleInstanceName.Resolve(Normal, true, @"C:\Tests\CopyA\");
        Assert.Equal(a, SingleInstanceName.Resolve(Normal, true, @"c:\tests\copya\"));
        Assert.NotEqual(a, SingleInstanceName.Resolve(Normal, true, @"C:\Tests\CopyB\"));
        // A missing folder still gives a verify name, never the real program's slot.
        Assert.NotEqual(Normal, SingleInstanceName.Resolve(Normal, true, null));
    }
}
