// The example's host: two peers of one game, each in its own load context with its own copies of the
// stand-ins, Core and the mod, so each has its own statics. Harmony stays in the default context.
using System.Reflection;
using System.Runtime.Loader;

/// <summary>Runs a scenario, one step a line, on the host (actor 1) and the client (actor 2).</summary>
public sealed class Session : IDisposable {
    public const float FrameSeconds = 0.05f;
    readonly TextWriter output;
    readonly List<(Action<string[]> Step, Action<float> Frame, Action Quit)> peers = new();
    /// <summary>The wire between the peers: sender, receivers, kind, payload and send time of each packet.</summary>
    public List<object[]> Packets { get; } = new();

    /// <summary>Builds both peers with their config under root; without a donor the tracker has no battery.</summary>
    public Session(TextWriter output, string root, bool donor = true) {
        this.output = output;
        foreach (var actor in new[] { 1, 2 }) {
            var assembly = new PeerContext().LoadFromAssemblyPath(typeof(Session).Assembly.Location);
            var peer = Activator.CreateInstance(assembly.GetType("Peer")!, actor, Packets, output, root, donor)!;
            peers.Add((Bind<Action<string[]>>(peer, "Step"), Bind<Action<float>>(peer, "Frame"), Bind<Action>(peer, "Quit")));
        }
        Frames(FrameSeconds);
    }
    static T Bind<T>(object target, string method) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), target, method);

    public void Run(string line) {
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        output.WriteLine("> " + string.Join(' ', words));
        foreach (var peer in peers) peer.Step(words);
        Frames(words[0] switch { "hold" => Seconds(words[2]), "wait" => Seconds(words[1]), _ => 0 });
    }
    static double Seconds(string text) => double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    void Frames(double seconds) { for (var frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++) foreach (var peer in peers) peer.Frame(FrameSeconds); }

    /// <summary>Quitting destroys each peer's plug-in object, as closing the game does.</summary>
    public void Dispose() { foreach (var peer in peers) peer.Quit(); }

    sealed class PeerContext : AssemblyLoadContext {
        protected override Assembly? Load(AssemblyName name) {
            var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return name.Name == "0Harmony" || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
        }
    }
}
