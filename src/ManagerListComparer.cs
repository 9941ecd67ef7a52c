/*
 * Orders ListView items by the RemoteEntry in each Tag, and every Tag must be one or the cast
 * throws. Ties fall back to case-insensitive name. Descending order negates only the column and
 * name result, so outside the Type column folders stay first either way.
 */
using System.Collections;

namespace Copy2Deck;

// Columns: 0 Name, 1 Type, 2 Size, 3 Modified. Folders stay ahead of files except when sorting by Type.
internal sealed class ManagerListComparer(int column, SortOrder order) : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = (RemoteEntry)((ListViewItem)x!).Tag;
        var b = (RemoteEntry)((ListViewItem)y!).Tag;
        if (column != 1 && a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
        var result = column switch
        {
            1 => b.IsDirectory.CompareTo(a.IsDirectory),
            2 => a.Size.CompareTo(b.Size),
            3 => a.Modified.CompareTo(b.Modified),
            _ => 0
        };
        if (result == 0) result = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        return order == SortOrder.Descending ? -result : result;
    }
}
