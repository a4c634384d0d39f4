namespace PelreRia.Infoclinica.Launcher;

public readonly record struct UpdateProbeResult(
    UpdateProbeStatus Status,
    string? LatestReleaseId = null);

public static partial class StartupProbe
{
    public static Task<UpdateProbeResult> CheckAsync(string sourcePath, TimeSpan timeout)
        => CheckAsync(
            () => ReadFeed(sourcePath),
            timeout);

    public static async Task<UpdateProbeResult> CheckAsync(
        Func<UpdateProbeResult> readFeed,
        TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        // readFeed runs on the thread pool so a blocking read cannot hold up the caller. On
        // timeout it is not cancelled, and the result carries only Timeout.
        var probe = Task.Run(readFeed);
        var result = await Task.WhenAny(probe, Task.Delay(timeout)).ConfigureAwait(false);
        return result == probe ? await probe.ConfigureAwait(false) : new UpdateProbeResult(UpdateProbeStatus.Timeout);
    }
}
