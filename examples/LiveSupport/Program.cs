// The host's part: registers two actions and a shortcut, starts a support session, shares one
// window, prints every session event and maps typed lines onto the session's calls.
//   dotnet run --project examples/LiveSupport -- --server URL --key KEY --window XID
using System.Globalization;
using CalleLio.Client;
using CalleLio.Client.LiveKit;
using CalleLio.Client.Protocol;

string Arg(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault()
    ?? throw new ArgumentException($"Usage: --server URL --key KEY --window XID ({name} is missing)");
var window = Arg("--window");
var handle = (IntPtr)(window.StartsWith("0x") ? Convert.ToInt64(window, 16) : long.Parse(window));

await using var session = new LiveSupportSession(new Uri(Arg("--server")), Arg("--key"));
session.Registry.Register(new ActionDefinition("submit", _ => Handled("submit clicked"), Label: "Submit"));
session.Registry.Register(new ActionDefinition("name", invocation => Handled($"name set to '{invocation.Value}'"), Kind: "text", Label: "Name"));
session.Registry.UpdateRect("name", new NormalizedRect(0.1, 0.1, 0.8, 0.2));
session.Registry.UpdateRect("submit", new NormalizedRect(0.1, 0.7, 0.3, 0.2));
session.Registry.RegisterShortcut(new KeyShortcutDefinition("Ctrl+S", "Save", () => Handled("Ctrl+S pressed")));

string? requester = null;
var ended = new TaskCompletionSource<string?>();
session.AgentJoined += (identity, name) => Console.WriteLine($"agent joined: {identity} ({name})");
session.ControlRequested += request =>
{
    requester = request.AgentIdentity;
    Console.WriteLine($"control requested by {request.AgentIdentity} ({request.AgentName}): {request.Reason}");
    if (session.ControlPreauthorized) _ = Run(() => session.GrantControlAsync(request.AgentIdentity));
    else Console.WriteLine("type grant or reject");
};
session.ConsentChanged += (level, controller) => Console.WriteLine($"consent: {level} {controller}");
session.Laser += point => Console.WriteLine(point is { } p ? $"laser: {p.X:0.###} {p.Y:0.###}" : "laser: hidden");
session.Reconnecting += () => Console.WriteLine("reconnecting");
session.Reconnected += () => Console.WriteLine("reconnected");
session.QualityChanged += state => Console.WriteLine($"quality: {state.Profile} {state.Width}x{state.Height} {state.Fps} fps {state.Status}");
session.Ended += reason => { Console.WriteLine($"ended: {reason}"); ended.TrySetResult(reason); };

await session.StartAsync();
await session.BeginSharingAsync(handle);
Console.WriteLine($"session {session.SessionId} started, sharing window {window}");
Console.WriteLine("commands: grant, reject, revoke, return, preauth on|off, mask x y w h, stop");
while (true)
{
    var read = Task.Run(Console.ReadLine);
    if (await Task.WhenAny(read, ended.Task) != read || await read is not { } line) break;
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "grant" when requester != null: await Run(() => session.GrantControlAsync(requester)); break;
        case "reject" when requester != null: await Run(() => session.RejectControlAsync(requester)); break;
        case "revoke": await Run(session.RevokeControlAsync); break;
        case "return": await Run(session.ReturnControlAsync); break;
        case "preauth": session.SetControlPreauthorized(words.ElementAtOrDefault(1) == "on"); break;
        case "mask" when words.Length == 5:
            var n = words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();
            session.SetMasks([new NormalizedRect(n[0], n[1], n[2], n[3])]);
            break;
        case "stop": await session.StopAsync(); return;
        default: Console.WriteLine("commands: grant, reject, revoke, return, preauth on|off, mask x y w h, stop"); break;
    }
}

static Task<ActionResult> Handled(string what)
{
    Console.WriteLine($"action: {what}");
    return Task.FromResult(ActionResult.Ok);
}

static async Task Run(Func<Task> call)
{
    try { await call(); }
    catch (Exception exception) { Console.WriteLine($"failed: {exception.Message}"); }
}
