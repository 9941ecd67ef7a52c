/*
 * The two instance properties only store their values in a weak table keyed by their owner, so
 * setting them changes nothing on screen.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Copy2Deck;

/// <summary>The .NET Core members that the forms use and that net48 under Mono lacks.</summary>
internal static class FrameworkExtensions
{
    private static readonly ConditionalWeakTable<object, object> values = new();

    private static T Get<T>(object owner, T fallback) => values.TryGetValue(owner, out object? value) ? (T)value : fallback;

    private static void Set(object owner, object value)
    {
        // Remove comes before Add because ConditionalWeakTable.Add throws when the key already
        // exists.
        values.Remove(owner);
        values.Add(owner, value);
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Get(box, "");
            set => Set(box, value);
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => Get(dialog, false);
            set => Set(dialog, value);
        }
    }

    extension(Environment)
    {
        // Milliseconds from Stopwatch ticks; for example, 5,000,000 ticks at 1,000,000 per second
        // gives 5000.
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }
}
