namespace RaldaRex.Stubs;

// Runs the stand-ins alone, for trying the program by hand:
//   dotnet run --project stubs [-- RADIO_PORT PODCAST_PORT STREAMS_PORT ICY_PORT]
// A missing or 0 port takes a free one. Runs until Ctrl+C.
public static class Program
{
    public static async Task Main(string[] args)
    {
        int Port(int i) => i < args.Length && int.TryParse(args[i], out var p) ? p : 0;
        using var servers = StubServers.Start(Port(0), Port(1), Port(2), Port(3));
        Console.WriteLine($"""
            radio-browser      {servers.RadioBrowser}/json/stations/search
            podcast directory  {servers.PodcastDirectory}/search?term=tech&country=IT
            streams            {servers.Streams}/stream/deejay
            ICY server         {servers.Icy}/live

            Point the program at them before starting it:
              set RALDAREX_RADIO_BROWSER={servers.RadioBrowser}
              set RALDAREX_PODCAST_DIRECTORY={servers.PodcastDirectory}
            (PowerShell: $env:NAME="..."; sh: export NAME=...)  Ctrl+C stops.
            """);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
