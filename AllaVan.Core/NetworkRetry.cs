using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace AllaVan.Core;

// A network operation that gave up, carrying enough detail to tell a person what failed.
public sealed class NetworkFailureException : IOException
{
    public string Stage { get; }
    public Uri Server { get; }
    public string FilePath { get; }
    public int Attempts { get; }

    /// <summary>
    /// The message names only the host, and Server keeps only scheme, host and port, so the path
    /// and query are not shown.
    /// </summary>
    public NetworkFailureException(string stage, Uri address, string filePath, int attempts, Exception inner)
        : base(stage + " failed: could not reach " + address.IdnHost + ".", inner)
    {
        Stage = stage;
        Server = new Uri(address.GetLeftPart(UriPartial.Authority));
        FilePath = filePath;
        Attempts = attempts;
    }

    public string Reason => NetworkRetry.Describe(InnerException);
}

// Every request retries the whole exchange with a fixed delay between attempts, so a
// flaky moment cannot stall or truncate an update.
public static class NetworkRetry
{
    // Fixed steps between attempts; nothing is drawn from randomness.
    internal static TimeSpan[] Delays { get; set; } =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(6),
        TimeSpan.FromSeconds(15),
    };

    // A transfer that goes quiet for this long is abandoned and retried through the ladder,
    // so a dead connection announces itself instead of hanging the screen.
    public static TimeSpan StallTimeout { get; internal set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One attempt more than there are delays: with the default three delays, four attempts waiting
    /// 2, 6 and 15 seconds between them.
    /// </summary>
    public static int MaxAttempts => Delays.Length + 1;
    public static event Action<string, string, int, string>? Retrying;

    public static async Task<T> RunAsync<T>(string stage, Uri address, string filePath,
        Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return await action(cancellationToken); }
            catch (Exception error) when (IsNetwork(error, cancellationToken))
            {
                // Attempt counts from 1, so Delays[attempt - 1] is always in range once the
                // MaxAttempts check has passed.
                if (attempt >= MaxAttempts || !IsRetryable(error))
                    throw new NetworkFailureException(stage, address, filePath, attempt, error);
                Retrying?.Invoke(stage, address.IdnHost, attempt, Describe(error));
                await Task.Delay(Delays[attempt - 1], cancellationToken);
            }
        }
    }

    public static Task RunAsync(string stage, Uri address, string filePath,
        Func<CancellationToken, Task> action, CancellationToken cancellationToken)
        => RunAsync(stage, address, filePath, async token => { await action(token); return true; }, cancellationToken);

    // A connection problem, as opposed to the caller stopping or an operation that has
    // already given up.
    public static bool IsNetwork(Exception error, CancellationToken callerToken)
    {
        // Once the caller has cancelled, any failure goes out unchanged rather than being retried
        // or wrapped.
        if (callerToken.IsCancellationRequested) return false;
        // An already wrapped failure from a nested RunAsync passes straight through, so retry
        // ladders do not multiply.
        if (error is NetworkFailureException) return false;
        // OperationCanceledException counts here only when the caller did not cancel, which covers
        // stall and client timeouts.
        return error is HttpRequestException or HttpIOException or OperationCanceledException or TimeoutException
            || (error is IOException && error.InnerException is SocketException);
    }

    // A reply that arrived is an answer: only server errors, timeouts and throttling retry.
    // A rejected secure connection is reported at once.
    private static bool IsRetryable(Exception error)
    {
        if (error is HttpRequestException { StatusCode: { } code })
            return (int)code >= 500 || (int)code is 408 or 429;
        // Failures without a status code retry unless the TLS handshake was rejected anywhere in
        // the inner chain.
        return FindInner<AuthenticationException>(error) == null;
    }

    public static T? FindInner<T>(Exception error) where T : Exception
    {
        for (Exception? current = error; current != null; current = current.InnerException)
            if (current is T wanted) return wanted;
        return null;
    }

    public static string Describe(Exception error)
    {
        // InnerException may be null when called from Reason.
        if (error == null) return "unknown error";
        if (error is HttpRequestException { StatusCode: { } code }) return "HTTP " + (int)code + " " + code;
        if (FindInner<SocketException>(error) is { } socket) return socket.SocketErrorCode switch
        {
            SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "address lookup (DNS) failed",
            SocketError.ConnectionRefused => "connection refused",
            SocketError.ConnectionReset => "connection reset",
            SocketError.TimedOut => "connection timed out",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable => "network unreachable",
            SocketError.AccessDenied => "connection blocked by this PC",
            _ => "socket error " + socket.SocketErrorCode,
        };
        if (FindInner<AuthenticationException>(error) != null) return "secure connection (TLS) was rejected";
        if (error is OperationCanceledException or TimeoutException) return "no response before the time limit";
        if (error is HttpIOException) return "the connection closed during the download";
        return error.GetType().Name;
    }
}

// A transfer is opened under this linked source; every progress report pushes the deadline
// out, so only a genuine stall or a hang-up cancels it.
public sealed class StallGuard : IDisposable
{
    private readonly CancellationTokenSource source;
    private readonly TimeSpan limit;
    public CancellationToken Token => source.Token;

    public StallGuard(CancellationToken cancellationToken, TimeSpan? limit = null)
    {
        source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        this.limit = limit ?? NetworkRetry.StallTimeout;
        source.CancelAfter(this.limit);
    }

    /// <summary>
    /// Each call restarts the full limit from now; the linked caller token can still cancel at any
    /// time.
    /// </summary>
    public void Progressed() => source.CancelAfter(limit);
    public void Dispose() => source.Dispose();
}
