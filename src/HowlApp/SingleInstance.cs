/*
 * Lets only one app instance run. The first process to create the named mutex owns it, and later
 * processes forward their argument over a named pipe to that instance's Listen loop, which hands
 * each non-blank line to a callback. Dispose stops the listener and releases the mutex only if
 * this instance owns it.
 */
using System.IO;
using System.IO.Pipes;

namespace HowlApp;

public sealed class SingleInstance : IDisposable
{
    private const string PipeName = "howl-app-activate";
    private readonly Mutex _mutex;
    private CancellationTokenSource? _cts;

    public bool IsFirstInstance { get; }

    public SingleInstance()
    {
        // Requesting initial ownership means only the creating process holds the mutex; later
        // processes see created as false.
        _mutex = new Mutex(true, "HowlAppSingleton", out bool created);
        IsFirstInstance = created;
    }

    // previous instance receives the argument
    public static bool SendToRunning(string argument)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.Out);
            // Waits up to two seconds for a listener. A timeout or any other error returns false
            // instead of throwing.
            client.Connect(2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(argument);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each pass creates a fresh single-connection server, reads one line and disposes it. The
    /// callback runs on a thread-pool thread, not the caller's.
    /// </summary>
    public void Listen(Action<string> onActivated)
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(PipeName,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct);
                    using var reader = new StreamReader(server);
                    string? line = await reader.ReadLineAsync(ct);
                    if (!string.IsNullOrWhiteSpace(line))
                        onActivated(line);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // After an unexpected pipe error the loop pauses half a second before
                    // retrying, instead of spinning.
                    await Task.Delay(500, CancellationToken.None);
                }
            }
        }, ct);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try
        {
            // ReleaseMutex throws if the calling thread does not own the mutex, so any error is
            // ignored and the handle is still disposed.
            if (IsFirstInstance) _mutex.ReleaseMutex();
        }
        catch
        {
        }
        _mutex.Dispose();
    }
}
