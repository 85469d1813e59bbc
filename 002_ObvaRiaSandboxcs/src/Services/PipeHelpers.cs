/*
 * Helpers for moving bytes through a child process's pipe handles and for the named-pipe channels
 * Program uses. StreamOutputReader pumps a read handle into a target stream on a background task,
 * stopping at a byte cap and raising a callback. StreamInputWriter fills a write handle either
 * from a stream or from a single byte array. BidirectionalPipeClient receives a length-prefixed
 * config and sends the report back, and PipeHelper sends a report over a one-shot outbound pipe.
 * Both pump classes take ownership of the raw handle they are given.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace ObvaRia.Sandboxcs.Services;

public class StreamOutputReader : IDisposable
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _hRead;
    private readonly Stream _targetStream;
    private readonly ulong _limitBytes;
    private readonly Action? _onLimitExceeded;
    private readonly CancellationTokenSource _cts = new();
    private Task? _readTask;

    public ulong TotalBytesRead { get; private set; }
    public bool LimitExceeded { get; private set; }

    public StreamOutputReader(IntPtr hRead, Stream targetStream, ulong limitBytes, Action? onLimitExceeded = null)
    {
        // Because ownsHandle is true, disposing this object or the FileStream built on the handle
        // closes the raw handle, so the caller must not close it again.
        _hRead = new Microsoft.Win32.SafeHandles.SafeFileHandle(hRead, ownsHandle: true);
        _targetStream = targetStream;
        _limitBytes = limitBytes;
        _onLimitExceeded = onLimitExceeded;
    }

    /// <summary>
    /// Start should be called once, before WaitFinish. The loop ends on end of stream (a read of 0
    /// bytes), on a read error, or when the limit is hit. Cancellation is checked only between
    /// reads.
    /// </summary>
    public void Start()
    {
        _readTask = Task.Run(() =>
        {
            using var fs = new FileStream(_hRead, FileAccess.Read, 4096, isAsync: false);
            byte[] buffer = new byte[8192];

            while (!_cts.IsCancellationRequested)
            {
                int bytesRead;
                try
                {
                    bytesRead = fs.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    break;
                }

                if (bytesRead <= 0)
                    break;

                // This total includes bytes beyond the limit in the final chunk, even though those
                // bytes are never written.
                TotalBytesRead += (ulong)bytesRead;

                int toWrite = bytesRead;
                if (_limitBytes > 0 && TotalBytesRead > _limitBytes)
                {
                    LimitExceeded = true;
                    // We write what we can up to the limit
                    ulong alreadyWritten = TotalBytesRead > (ulong)bytesRead ? TotalBytesRead - (ulong)bytesRead : 0;
                    toWrite = alreadyWritten < _limitBytes ? (int)(_limitBytes - alreadyWritten) : 0;
                }

                if (toWrite > 0)
                {
                    try
                    {
                        _targetStream.Write(buffer, 0, toWrite);
                        // Flushing after each chunk makes output visible to the consumer right
                        // away. Write failures are ignored and reading continues.
                        _targetStream.Flush();
                    }
                    catch { }
                }

                if (LimitExceeded)
                {
                    // The callback runs once, on the reader task, and then the pump stops, leaving
                    // any remaining output unread.
                    _onLimitExceeded?.Invoke();
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Waits with no timeout, so it returns only after the pump has hit end of stream, an error, or
    /// the limit. Exceptions from the task are swallowed.
    /// </summary>
    public void WaitFinish()
    {
        try
        {
            _readTask?.Wait();
        }
        catch { }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _hRead.Dispose();
        _cts.Dispose();
    }
}

public class StreamInputWriter : IDisposable
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _hWrite;
    private Task? _streamTask;
    private readonly CancellationTokenSource _cts = new();

    public StreamInputWriter(IntPtr hWrite)
    {
        _hWrite = new Microsoft.Win32.SafeHandles.SafeFileHandle(hWrite, ownsHandle: true);
    }

    /// <summary>
    /// When the loop ends (source end of stream, read error, or write failure), disposing the
    /// FileStream closes the owned handle, so the reading side sees end of stream.
    /// </summary>
    public void StartStreaming(Stream sourceStream)
    {
        _streamTask = Task.Run(() =>
        {
            using var fs = new FileStream(_hWrite, FileAccess.Write, 4096, isAsync: false);
            byte[] buffer = new byte[8192];

            while (!_cts.IsCancellationRequested)
            {
                int bytesRead;
                try
                {
                    bytesRead = sourceStream.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    break;
                }

                if (bytesRead <= 0)
                    break;

                try
                {
                    fs.Write(buffer, 0, bytesRead);
                    fs.Flush();
                }
                catch
                {
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Writes synchronously, then closes the handle through FileStream disposal. Empty data just
    /// closes it, and a later Stop finds the handle closed and skips it.
    /// </summary>
    public void WriteDataAndClose(byte[] data)
    {
        if (_hWrite.IsInvalid || _hWrite.IsClosed)
            return;

        try
        {
            using var fs = new FileStream(_hWrite, FileAccess.Write, 4096, isAsync: false);
            if (data.Length > 0)
            {
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }
        catch { }
    }

    public void Stop()
    {
        // Cancellation is seen by the streaming loop only between reads. Closing the handle here
        // ends the input from the writing side.
        _cts.Cancel();
        if (!_hWrite.IsInvalid && !_hWrite.IsClosed)
        {
            _hWrite.Close();
        }
    }

    public void WaitFinish()
    {
        try
        {
            // Waits at most 500 ms and returns even if the task is still blocked reading its
            // source stream.
            _streamTask?.Wait(500);
        }
        catch { }
    }

    public void Dispose()
    {
        Stop();
        _cts.Dispose();
    }
}

public class BidirectionalPipeClient : IDisposable
{
    private NamedPipeClientStream? _pipeClient;

    public bool Connect(string pipeName, int timeoutMs = 5000)
    {
        string fullName = pipeName;
        // The prefix "\\.\pipe\" is 9 characters. NamedPipeClientStream on server "." expects the
        // bare name, so "\\.\pipe\ctl" becomes "ctl".
        if (fullName.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
        {
            fullName = fullName[9..];
        }

        try
        {
            _pipeClient = new NamedPipeClientStream(".", fullName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Connect throws a TimeoutException if the server does not accept within timeoutMs;
            // the catch turns that, and any other failure, into false.
            _pipeClient.Connect(timeoutMs);
            return _pipeClient.IsConnected;
        }
        catch
        {
            return false;
        }
    }

    public bool IsConnected => _pipeClient != null && _pipeClient.IsConnected;

    // Reads [4-byte Little-Endian length] + [UTF-8 JSON]
    public string? ReadConfigPayload()
    {
        if (_pipeClient == null || !_pipeClient.IsConnected)
            return null;

        try
        {
            // A pipe Read may return fewer bytes than requested, so the loop keeps reading until
            // all 4 header bytes have arrived or the stream ends.
            byte[] lenBuf = new byte[4];
            int read = 0;
            while (read < 4)
            {
                int r = _pipeClient.Read(lenBuf, read, 4 - read);
                if (r <= 0) return null;
                read += r;
            }

            int payloadLen = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
            // The header bytes 0x10 0x00 0x00 0x00 give 16. Zero, negative values, or anything
            // above 10485760 bytes are rejected before any buffer is allocated.
            if (payloadLen <= 0 || payloadLen > 1024 * 1024 * 10) // Max 10MB
                return null;

            byte[] payloadBuf = new byte[payloadLen];
            read = 0;
            while (read < payloadLen)
            {
                int r = _pipeClient.Read(payloadBuf, read, payloadLen - read);
                if (r <= 0) return null;
                read += r;
            }

            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
            return Encoding.UTF8.GetString(payloadBuf);
        }
        catch
        {
            return null;
        }
    }

    // Writes UTF-8 JSON, flushes, and closes
    public bool SendReport(string reportJson)
    {
        if (_pipeClient == null || !_pipeClient.IsConnected)
            return false;

        try
        {
            byte[] outData = Encoding.UTF8.GetBytes(reportJson);
            _pipeClient.Write(outData, 0, outData.Length);
            _pipeClient.Flush();
            _pipeClient.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _pipeClient?.Dispose();
    }
}

public static class PipeHelper
{
    // Connects to dedicated named pipe sink and writes report JSON
    public static bool SendReportToNamedPipe(string pipeName, string reportJson, int timeoutMs = 5000)
    {
        string fullName = pipeName;
        if (fullName.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase))
        {
            fullName = fullName[9..];
        }

        try
        {
            using var client = new NamedPipeClientStream(".", fullName, PipeDirection.Out);
            client.Connect(timeoutMs);

            byte[] data = Encoding.UTF8.GetBytes(reportJson);
            client.Write(data, 0, data.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
