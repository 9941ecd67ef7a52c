/*
 * Checks that the main window shows its five tabs in this order, and that "Application started"
 * reaches the debug log after pending logs are flushed.
 */
using Xunit;

namespace Copy2Deck.Tests;

public sealed class MainWindowTests
{
    [Fact]
    public void WindowOpensWithItsFiveTabsInOrder()
    {
        using var harness = new Harness();
        var tabs = harness.Ui(() => harness.Field<TabControl>("mainTabs").TabPages.Cast<TabPage>().Select(t => t.Text).ToArray());
        Assert.Equal(["Deck Manager", "Quick Copy", "Steam Games", "Non-Steam Games", "Backups"], tabs);
        Assert.Contains("Application started", harness.Ui(() => { harness.Call("FlushPendingLogs"); return harness.Field<RichTextBox>("debugLog").Text; }));
    }
}
