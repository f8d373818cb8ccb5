/*
 * Wraps a readable stream and passes the running total of bytes read to an async callback. Every
 * read path funnels into the Memory-based ReadAsync, so the synchronous Read and the array
 * overloads report in the same way. The stream is read-only and forward-only, and its Position is
 * the count of bytes read through the wrapper.
 */
namespace CoreUpload.Services;

/// <summary>
/// Read-through wrapper that reports the bytes read so far after each read that returns data.
/// </summary>
public class ProgressReportingStream : Stream
{
    private readonly Stream _inner;
    private readonly Func<long, CancellationToken, Task> _report;
    private long _loaded;

    public ProgressReportingStream(Stream inner, Func<long, CancellationToken, Task> report)
    {
        _inner = inner;
        _report = report;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The callback is awaited before the bytes are returned, so a slow reporter also slows the
        // reader.
        int read = await _inner.ReadAsync(buffer, cancellationToken);
        // A zero-byte read marks the end of the stream and is not reported.
        if (read > 0)
        {
            _loaded += read;
            await _report(_loaded, cancellationToken);
        }
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// The length comes from the inner stream, while Position counts only what was read through
    /// this wrapper.
    /// </summary>
    public override long Length => _inner.Length;
    public override long Position { get => _loaded; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
