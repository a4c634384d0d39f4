/*
 * Checks and installs releases described by a release.json feed. StartupProbe.CheckAsync runs a
 * feed read on the thread pool and races it against a delay, and gives Timeout if the delay
 * finishes first. UpdateEngine.Synchronize reads the feed from the update source. It treats
 * InstallPath as current when the copy there has the same release id and every listed file exists;
 * otherwise it copies each listed file with progress reports, then the feed.
 */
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

        var probe = Task.Run(readFeed);
        // The read is not cancelled on timeout: it keeps running, and its later result or
        // exception is ignored. An exception thrown by readFeed before the timeout is rethrown by
        // the await of probe.
        var finished = await Task.WhenAny(probe, Task.Delay(timeout)).ConfigureAwait(false);
        return finished == probe ? await probe.ConfigureAwait(false) : new UpdateProbeResult(UpdateProbeStatus.Timeout);
    }
}

public enum UpdateProbeStatus
{
    Online,
    Offline,
    Timeout
}

public enum UpdateServerStatus
{
    Checking,
    Online,
    Offline
}

public readonly record struct UpdateProgress(string Stage, int Percent);

/// <summary>
/// The feed release.json in the update source: the release id and the release's files,
/// relative to the source folder.
/// </summary>
public sealed class ReleaseFeed
{
    public string ReleaseId { get; init; } = "";
    public string[] Files { get; init; } = Array.Empty<string>();
}

public static class UpdateEngine
{
    public const string FeedName = "release.json";

    /// <summary>
    /// Brings InstallPath up to the feed's release and returns its id. A copy of the feed in
    /// InstallPath records the installed release.
    /// </summary>
    public static string Synchronize(LauncherConfig config, Action<string> log, Action<UpdateProgress> progress)
    {
        var feedPath = Path.Combine(config.UpdateSource, FeedName);
        var feed = Tools.ReadJson<ReleaseFeed>(feedPath);
        var installedFeed = Path.Combine(config.InstallPath, FeedName);
        // A single missing listed file makes the whole release copy again, not only that file.
        if (File.Exists(installedFeed) &&
            Tools.ReadJson<ReleaseFeed>(installedFeed).ReleaseId == feed.ReleaseId &&
            feed.Files.All(relative => File.Exists(Tools.SafeJoin(config.InstallPath, relative))))
        {
            log("Установка актуальна: релиз " + feed.ReleaseId + ".");
            return feed.ReleaseId;
        }

        log("Установка релиза " + feed.ReleaseId + " в " + config.InstallPath + ".");
        // An empty file list skips the loop, so there is no division by zero and no progress
        // report.
        for (var i = 0; i < feed.Files.Length; i++)
        {
            var source = Tools.SafeJoin(config.UpdateSource, feed.Files[i]);
            var target = Tools.SafeJoin(config.InstallPath, feed.Files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
            log("Скопирован файл " + feed.Files[i]);
            // For example, the 2nd of 3 files reports 66 %.
            progress(new UpdateProgress("Установка обновления " + feed.ReleaseId + "...", (i + 1) * 100 / feed.Files.Length));
        }

        // The feed copy is written only after every file has been copied. If a copy throws, the
        // old feed copy remains, so the next run does not take the new release as installed and
        // copies again.
        File.Copy(feedPath, installedFeed, true);
        log("Установлен релиз " + feed.ReleaseId + ".");
        return feed.ReleaseId;
    }
}
