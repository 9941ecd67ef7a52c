/*
 * A named path whose text form is the name alone.
 */
namespace Copy2Deck;

internal sealed record QuickLocation(string Name, string Path)
{
    public override string ToString() => Name;
}
