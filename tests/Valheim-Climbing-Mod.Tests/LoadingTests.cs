/*
 * Checks that the TestCommands setting alone decides whether the mod registers its seventeen sc_
 * console commands.
 */
using System.Linq;
using Xunit;

namespace Valheim_Climbing_Mod.Tests;

public class LoadingTests
{
    [Fact]
    public void TestCommandsSettingRegistersTheConsoleCommands()
    {
        new World("[Debug]\nTestCommands = true\n");
        Assert.Equal(17, Terminal.commands.Keys.Count(k => k.StartsWith("sc_")));

        new World();
        Assert.DoesNotContain(Terminal.commands.Keys, k => k.StartsWith("sc_"));
    }
}
