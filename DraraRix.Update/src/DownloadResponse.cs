namespace DraraRix.Update;

/// <summary>
/// A download response as the downloader needs to see it: the content, and whether the server really
/// resumed it.
///
/// `Resumed` is what makes a resume safe. If it is true, Content is exactly the bytes after the staged
/// file, so appending is correct. If it is false the same URL handed over the whole file — the old
/// staged partial must be discarded and the content hashed from byte zero, or the campus would find
/// out about a corrupt file only after the installer ran.
/// </summary>
public sealed class DownloadResponse : IDisposable
{
    private readonly IDisposable? owner;

    /// <summary>
    /// Owner is disposed after the body, so it can hold whatever produced the stream.
    /// </summary>
    public DownloadResponse(Stream body, bool resumed, long? totalLength, IDisposable? owner = null)
    {
        this.owner = owner;
        Body = body;
        Resumed = resumed;
        TotalLength = totalLength;
    }

    public Stream Body { get; }

    public bool Resumed { get; }

    /// <summary>
    /// The whole file's length as the server reported it.
    /// </summary>
    public long? TotalLength { get; }

    /// <summary>
    /// The server refused a Range request, which for us means the staged file is the problem: we held
    /// bytes the file does not start with. The downloader discards the part and tries once more from
    /// byte zero.
    /// </summary>
    public bool RangeNotSatisfiable { get; init; }

    /// <summary>
    /// Disposing twice must be harmless: the downloader disposes a response it may already have
    /// replaced.
    /// </summary>
    public void Dispose()
    {
        Body.Dispose();
        owner?.Dispose();
    }
}

/// <summary>A release endpoint's refusal, carrying the HTTP status.</summary>
public sealed class ReleaseChannelException : Exception
{
    public ReleaseChannelException(string message, int? status = null, string? code = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// Null when the refusal did not come with an HTTP status.
    /// </summary>
    public int? Status { get; }

    public string? Code { get; }
}
