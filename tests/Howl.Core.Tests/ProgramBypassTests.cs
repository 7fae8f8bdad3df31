/*
 * Checks that ProgramBypass.Parse drops surrounding quotes and case-insensitive repeats, and
 * throws FormatException on a relative path.
 */
using Howl.Core;

namespace Howl.Core.Tests;

public class ProgramBypassTests
{
    [Fact]
    public void Parse_KeepsEachNameOnceAndRefusesRelativePaths()
    {
        var parsed = ProgramBypass.Parse("chrome.exe\n\"Tool.exe\"\nCHROME.EXE\n");
        Assert.Equal(["chrome.exe", "Tool.exe"], parsed);
        Assert.Throws<FormatException>(() => ProgramBypass.Parse("bin\\tool.exe"));
    }
}
