namespace DraraRix.Desktop.Support;

/// <summary>
/// The last steps taken in the app (screens opened, errors seen), kept in memory so a crash report
/// can say what led up to it.
/// </summary>
public static class NavigationTrace
{
    private const int Capacity = 50;
    private static readonly Queue<string> Steps = new();
    private static readonly Lock Gate = new();

    public static void Note(string kind, string text)
    {
        lock (Gate)
        {
            Steps.Enqueue($"{DateTimeOffset.Now:HH:mm:ss} {kind}: {text}");
            while (Steps.Count > Capacity) Steps.Dequeue();
        }
    }

    /// <summary>The steps, oldest first.</summary>
    public static IReadOnlyList<string> Recent()
    {
        lock (Gate) return Steps.ToList();
    }
}
