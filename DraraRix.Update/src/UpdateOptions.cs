/*
 * Holds the updater's settings as an immutable record whose property initializers supply the
 * defaults, and reads an optional JSON config file. Of that file, only channel, cloud URL and
 * night start/end are applied, layered over the defaults by With. Read returns null when the file
 * is absent, unreadable or malformed, and With returns the options unchanged for null, so such a
 * file leaves the defaults in place. Each accepted field yields a new copy through a
 * with-expression, and a rejected value is skipped without affecting the others.
 */
namespace DraraRix.Update;

/// <summary>Все параметры апдейтера; <c>update.json</c> лишь накладывает свои значения поверх значений по умолчанию.</summary>
public sealed record UpdateOptions
{
    /// <summary>
    /// Built once from the initializers; With never alters it and returns new copies instead.
    /// </summary>
    public static UpdateOptions Default { get; } = new();

    public string Channel { get; init; } = "stable";

    /// <summary>
    /// Stays empty unless With accepts a URL from the file.
    /// </summary>
    public string CloudUrl { get; init; } = "";

    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(6);
    public TimeSpan CheckRetry { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan CounterCheckInterval { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan StartCheckGap { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan CheckNowGap { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan RecheckBeforeInstall { get; init; } = TimeSpan.FromHours(1);

    public TimeOnly NightStart { get; init; } = new(1, 0);
    public TimeOnly NightEnd { get; init; } = new(5, 0);
    public TimeSpan NightIdle { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan RequiredIdle { get; init; } = TimeSpan.FromMinutes(20);
    public TimeSpan CounterIdle { get; init; } = TimeSpan.FromMinutes(3);
    public TimeSpan CampusIdle { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan DrawerIdle { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan AdminCampusIdle { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan AdminDrawerIdle { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan BusyWindow { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// 96 * 1024 = 98304 bytes per second.
    /// </summary>
    public int BusyBytesPerSecond { get; init; } = 96 * 1024;
    public TimeSpan DownloadIdle { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// 1L &lt;&lt; 30 = 1073741824 bytes.
    /// </summary>
    public long FreeSpaceMargin { get; init; } = 1L << 30;
    public TimeSpan SetupTimeout { get; init; } = TimeSpan.FromMinutes(45);
    public TimeSpan LockSettle { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan StartupGrace { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan HealthPoll { get; init; } = TimeSpan.FromSeconds(5);
    public int AppFailuresForRollback { get; init; } = 2;
    public TimeSpan AppExitWait { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan FailureRetry { get; init; } = TimeSpan.FromHours(6);
    public int MaxFailures { get; init; } = 3;
    public int MaxQueuedReports { get; init; } = 50;

    /// <summary>Значения из файла пользователя поверх текущих; неверные значения пропускаются.</summary>
    public UpdateOptions With(UpdateConfig? c)
    {
        if (c is null) return this;
        var o = this;
        // Only the exact strings "stable" and "beta" match; "Beta" or null keeps the current
        // channel.
        if (c.Channel is "stable" or "beta") o = o with { Channel = c.Channel };
        if (Uri.TryCreate(c.CloudUrl, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.IsLoopback))
            o = o with { CloudUrl = c.CloudUrl.TrimEnd('/') };
        // A string such as "01:30" gives 1:30. An unparsable string keeps the previous value.
        if (TimeOnly.TryParse(c.NightStart, out var s)) o = o with { NightStart = s };
        if (TimeOnly.TryParse(c.NightEnd, out var e)) o = o with { NightEnd = e };
        return o;
    }
}

/// <summary>Содержимое <c>update.json</c>.</summary>
public sealed record UpdateConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("channel")] public string? Channel { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("cloud_url")] public string? CloudUrl { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("night_start")] public string? NightStart { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("night_end")] public string? NightEnd { get; init; }

    public static UpdateConfig? Read(string file)
    {
        // A missing file gives null without throwing. The caught exception types also map to null,
        // but any other exception still propagates.
        try { return File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<UpdateConfig>(File.ReadAllText(file), UpdateJson.Options) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }
}
