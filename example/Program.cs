// The library's start: plays one match as its caller, a game client, would. Two peers in one
// process stand for two clients; their Lockstep Send hooks are the transport.
using FluxWar.Sim;

var map = new MapSpec
{
    Layout = args.Length > 0 ? Enum.Parse<MapLayout>(args[0], true) : MapLayout.Mesas,
    Richness = args.Length > 1 ? Enum.Parse<Richness>(args[1], true) : Richness.Normal,
};
var path = args.Length > 2 ? args[2] : "match.replay";
var start = new StartInfo
{
    Seed = 20261213,
    Factions = new[] { "meridian", "lattice", "meridian" },
    Names = new[] { "Ada", "Bo", "AI" },
    AiTeams = new[] { 2 },
    AiLevels = new[] { (int)Difficulty.Hard },
    Map = map,
};
Console.WriteLine($"Map: {map.Describe()} - {MapSpec.Blurb(map.Layout)}");

// Peer A builds its world from the StartInfo; peer B from the Start packet the host would send it.
var gameA = start.NewGame();
var startB = Codec.ReadStart(Codec.Start(start, 1), out var you);
var gameB = startB.NewGame();
var humans = new[] { 0, 1 };
var peerA = new Lockstep(gameA, 0, humans, start);
var peerB = new Lockstep(gameB, you, humans, startB);
peerA.Send = peerB.Receive;
peerB.Send = peerA.Receive;
peerA.Recorder = new Replay { Start = start, PlayerTeam = 0, Online = true };

// Seats 0 and 1 are played by bots whose commands go out through their own peer, as a player's would.
var botA = new CommandBot(gameA, 0, 1, peerA.Queue);
var botB = new CommandBot(gameB, you, 2, peerB.Queue);

const int Minute = Game.TicksPerSecond * 60;
while (gameA.Winner < 0 && gameA.Tick < 15 * Minute)
{
    if (peerA.TryStep()) botA.Update();
    if (peerB.TryStep()) botB.Update();
    if (gameA.Tick % Minute != 0 || gameA.Tick != gameB.Tick) continue;
    Console.Write($"minute {gameA.Tick / Minute,2}:");
    for (var p = 0; p < gameA.Players; p++)
    {
        var mine = gameA.Entities.FindAll(e => e.Team == p);
        var units = mine.FindAll(e => e.IsUnit).Count;
        Console.Write($"  seat {p} ({start.NameOf(p)}) {units} units, {mine.Count - units} structures, {gameA.Eco[p].Ore} ore;");
    }
    Console.WriteLine();
}
Console.WriteLine(gameA.Winner >= 0 ? $"Winner: {gameA.Winner}" : $"Winner: {gameA.Winner} (the 15-minute cap)");
Console.WriteLine($"Checksums agree: {gameA.Checksum() == gameB.Checksum()}; Desync: {peerA.Desync?.ToString() ?? "none"} / {peerB.Desync?.ToString() ?? "none"}");

var replay = peerA.Recorder;
replay.Finish(gameA);
File.WriteAllBytes(path, replay.Save());
var player = new ReplayPlayer(Replay.Load(File.ReadAllBytes(path)));
while (!player.Finished) player.Step();
Console.WriteLine($"Replay {path}: {replay.Commands.Count} commands, {replay.Ticks} ticks. Matched: {player.Matched}");
