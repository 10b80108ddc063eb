namespace RaldaRex.Stubs;

// Stands in for every server the program talks to, at once: starts the stand-ins on 127.0.0.1,
// each on its own port (a free one unless given), for the tests (in-process) and for Program.
public sealed class StubServers : IDisposable
{
    private readonly List<HttpStub> _servers = new();

    /// <summary>radio-browser: GET {RadioBrowser}/json/stations/search?...</summary>
    public string RadioBrowser { get; private set; } = "";
    /// <summary>Apple's directory (chart, search, lookup) and the shows' feeds and artwork.</summary>
    public string PodcastDirectory { get; private set; } = "";
    /// <summary>Station streams, playlists, failure cases, logos, pages and episode audio.</summary>
    public string Streams { get; private set; } = "";
    /// <summary>An old SHOUTcast server answering "ICY 200 OK": {Icy}/live.</summary>
    public string Icy { get; private set; } = "";
    public StubData Data { get; private set; } = null!;

    public static StubServers Start(int radioBrowser = 0, int podcastDirectory = 0, int streams = 0, int icy = 0)
    {
        var s = new StubServers();
        StreamStub media = null!;
        // Bound before the data is read, so the data can name the streams' real addresses;
        // nobody knows the ports before Start returns.
        var rb = s.Add(radioBrowser, ex => RadioBrowserStub.HandleAsync(ex, s.Data));
        var pd = s.Add(podcastDirectory, ex => PodcastDirectoryStub.HandleAsync(ex, s.Data));
        var st = s.Add(streams, ex => media.HandleAsync(ex));
        var ic = s.Add(icy, ex => media.HandleIcyAsync(ex));
        s.Data = StubData.Load(st.Address, ic.Address);
        media = new StreamStub(s.Data);
        (s.RadioBrowser, s.PodcastDirectory, s.Streams, s.Icy) = (rb.Address, pd.Address, st.Address, ic.Address);
        return s;
    }

    /// <summary>Points RadioBrowser and PodcastDirectory of this process at the stand-ins.</summary>
    public void SetEnvironment()
    {
        Environment.SetEnvironmentVariable("RALDAREX_RADIO_BROWSER", RadioBrowser);
        Environment.SetEnvironmentVariable("RALDAREX_PODCAST_DIRECTORY", PodcastDirectory);
    }

    private HttpStub Add(int port, Func<Exchange, Task> handle)
    {
        var server = new HttpStub(port, handle);
        _servers.Add(server);
        return server;
    }

    public void Dispose() => _servers.ForEach(s => s.Dispose());
}
