namespace PelreRia.Infoclinica.Launcher;

public static partial class StartupProbe
{
    /// <summary>
    /// A source whose folder or feed can't be read counts as Offline.
    /// </summary>
    private static UpdateProbeResult ReadFeed(string sourcePath)
    {
        try
        {
            var feed = Tools.ReadJson<ReleaseFeed>(Path.Combine(sourcePath, UpdateEngine.FeedName));
            return new UpdateProbeResult(UpdateProbeStatus.Online, feed.ReleaseId);
        }
        catch (Exception)
        {
            return new UpdateProbeResult(UpdateProbeStatus.Offline);
        }
    }
}
