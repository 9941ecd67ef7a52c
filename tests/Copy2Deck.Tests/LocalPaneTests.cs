/*
 * Drives the local pane through the Harness: a fresh local folder is loaded, a folder named Saves
 * is created and renamed through the text prompt, and the renamed folder is deleted to the trash.
 * Prompt answers are queued before each call, because the dialog opens while the call is running
 * and the harness timer fills it in. Select marks the item to act on, because rename and delete
 * work on the list's selection.
 */
using Xunit;

namespace Copy2Deck.Tests;

public sealed class LocalPaneTests
{
    [Fact]
    public void NewFolderRenameAndDeleteToTheTrash()
    {
        using var harness = new Harness();
        string folder = harness.LocalFolder("local-pane");
        harness.Call("LoadLocalDirectory", folder);

        harness.Answer<TextPromptDialog>(dialog => { Harness.Find<TextBox>(dialog).Text = "Saves"; dialog.DialogResult = DialogResult.OK; });
        harness.Call("CreateLocalFolder");
        Assert.True(Directory.Exists(Path.Combine(folder, "Saves")));

        Select(harness, Path.Combine(folder, "Saves"));
        harness.Answer<TextPromptDialog>(dialog => { Harness.Find<TextBox>(dialog).Text = "Old saves"; dialog.DialogResult = DialogResult.OK; });
        harness.Call("RenameLocalSelection");
        Assert.False(Directory.Exists(Path.Combine(folder, "Saves")));
        Assert.True(Directory.Exists(Path.Combine(folder, "Old saves")));

        File.WriteAllText(Path.Combine(folder, "Old saves", "slot1.sav"), "progress");
        Select(harness, Path.Combine(folder, "Old saves"));
        harness.Call("DeleteLocalSelection");
        Assert.False(Directory.Exists(Path.Combine(folder, "Old saves")));
        // The trash sits under Harness.Settings because the harness points XDG_DATA_HOME there;
        // files and info are the two trash subfolders.
        string trashed = Path.Combine(Harness.Settings, "Trash", "files", "Old saves");
        Assert.Equal("progress", File.ReadAllText(Path.Combine(trashed, "slot1.sav")));
        // The Path entry is URI-escaped, so the space in "Old saves" must appear as %20 for this
        // to match.
        Assert.Contains("Path=" + Uri.EscapeUriString(Path.Combine(folder, "Old saves")), File.ReadAllText(Path.Combine(Harness.Settings, "Trash", "info", "Old saves.trashinfo")));
        // The delete confirmation was answered Yes by the harness default and recorded by its
        // title.
        Assert.Contains(harness.Messages, m => m.StartsWith("Delete from This PC"));
        // The trashed copy lies outside every folder the harness cleans up, so the test removes it
        // itself.
        Directory.Delete(trashed, true);
    }

    private static void Select(Harness harness, string path) => harness.Ui(() =>
    {
        var list = harness.Field<ListView>("localList");
        // Every item is set, so any earlier selection is cleared and only the item whose Tag
        // equals the path stays selected.
        foreach (ListViewItem item in list.Items) item.Selected = (string)item.Tag == path;
    });
}
