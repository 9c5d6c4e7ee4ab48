/*
 * Checks pairs of Lockstep peers joined back to back, with B's world built from the Start packet
 * that Codec writes. The peers must keep equal checksums and stall when a turn is missing. A
 * mismatched checksum must be reported as a desync. A dropped or departed seat must pass to an AI
 * at the right turn. The codec tests round-trip every packet kind and hand-craft raw packets with
 * BinaryWriter, expecting InvalidDataException on out-of-range counts. Replays recorded through a
 * peer must play back to the same checksum, and corrupted bytes must be refused.
 */
using System.IO;
using FluxWar.Sim;
using Xunit;

namespace FluxWar.Sim.Tests;

// Lock-step peers, the packet codec and replays.
public class NetTests
{
    /// <summary>
    /// Three seats, with seat 2 played by the AI at Normal; Peers makes seats 0 and 1 the human
    /// ones.
    /// </summary>
    static StartInfo Start() => new StartInfo
    {
        Seed = 21, Factions = new[] { "meridian", "lattice", "lattice" }, Names = new[] { "a", "b", "ai" },
        AiTeams = new[] { 2 }, AiLevels = new[] { (int)Difficulty.Normal }, Map = new MapSpec { Layout = MapLayout.Steppe },
    };

    // Two peers as the example joins them: B's world comes from the Start packet, each Send is the other's Receive.
    static (Lockstep a, Lockstep b) Peers(StartInfo start)
    {
        // Codec.Start(start, 1) addresses the packet to seat 1, which ReadStart hands back as you,
        // so B's peer plays seat 1.
        var startB = Codec.ReadStart(Codec.Start(start, 1), out var you);
        var a = new Lockstep(start.NewGame(), 0, new[] { 0, 1 }, start);
        var b = new Lockstep(startB.NewGame(), you, new[] { 0, 1 }, startB);
        a.Send = b.Receive;
        b.Send = a.Receive;
        return (a, b);
    }

    static Command Move(Entity u, Fix x, Fix z) => new Command { Type = CommandType.Move, Units = new[] { u.Id }, X = x, Z = z };

    /// <summary>
    /// Advances every peer one tick at a time, in turn, and fails as soon as any peer cannot step.
    /// It therefore only suits cases where the needed turn packets have already arrived.
    /// </summary>
    static void Step(int ticks, params Lockstep[] peers)
    {
        for (var i = 0; i < ticks; i++)
            foreach (var p in peers) Assert.True(p.TryStep());
    }

    [Fact]
    public void TwoPeersStayInStep()
    {
        var (a, b) = Peers(Start());
        // Each peer queues a move for its own seat's commander; the other peer learns of it only
        // through the turn packet.
        a.Queue(Move(a.Game.Commanders[0], -50, 50));
        b.Queue(Move(b.Game.Commanders[1], 70, 20));
        Step(300, a, b);
        Assert.Equal(a.Game.Checksum(), b.Game.Checksum());
        // This checks B's copy of A's commander, so the move must have crossed the transport to
        // get there.
        Assert.True(b.Game.Commanders[0].DistTo(-50, 50) < 1);
        Assert.True(a.Game.Commanders[1].DistTo(70, 20) < 1);
        // Nonzero comparison counts show that checksums really travelled, so the null Desync
        // values below mean something.
        Assert.True(a.ChecksumsCompared > 0 && b.ChecksumsCompared > 0);
        Assert.Null(a.Desync);
        Assert.Null(b.Desync);
    }

    [Fact]
    public void ASilentPeerStallsAndAWrongChecksumIsADesync()
    {
        var (a, b) = Peers(Start());
        // the first InputDelay turns are known in advance
        Step(Lockstep.TicksPerTurn * a.InputDelay, a);
        Assert.False(a.TryStep());
        // Waiting lists the seats whose turn has not yet arrived; B, seat 1, has not sent anything
        // yet.
        Assert.Equal(new[] { 1 }, a.Waiting());
        // A single step by B sends its turn packet straight into A.Receive, which unblocks A.
        Step(1, b);
        Assert.Empty(a.Waiting());
        Assert.True(a.TryStep());

        // A forged packet claims that seat 1's checksum for turn 2 is 12345. A compares this with
        // its own turn-2 checksum and records the mismatch.
        var wrong = new TurnPacket { Team = 1, Turn = 3, ChecksumTurn = 2, Checksum = 12345 };
        a.Receive(Codec.Turn(wrong));
        var d = a.Desync.Value;
        // Desync carries the turn, the remote checksum and the sending seat, with A's own checksum
        // as mine.
        Assert.Equal((2, 12345UL, 1), (d.turn, d.theirs, d.from));
        Assert.NotEqual(d.theirs, d.mine);
    }

    [Fact]
    public void ADroppedOrGoneSeatGoesToTheStandInAIFromTheRightTurn()
    {
        // dropped while silent: the stand-in takes the first turn nobody heard of
        var (a, _) = Peers(Start());
        Step(Lockstep.TicksPerTurn * a.InputDelay, a);
        // Dropping A's own seat returns -1. Dropping seat 1 returns InputDelay, the first turn A
        // has no packet for, which is where the AI takes over.
        Assert.Equal(-1, a.Drop(0));
        Assert.Equal(a.InputDelay, a.Drop(1));
        Assert.True(a.IsGone(1));
        Assert.Empty(a.Waiting());
        Assert.True(a.TryStep());
        // Exactly one Handover event is raised, and its Size equals the seat handed over, 1.
        var handover = Assert.Single(a.Game.Events, e => e.Type == EventType.Handover);
        Assert.Equal(1, handover.Size.FloorToInt());
        Step(60, a);
        Assert.NotEmpty(a.Game.Commanders[1].Orders);     // the AI is playing the seat

        // gone from turn 5: the packets already sent for turns 3 and 4 still count
        var (c, b) = Peers(Start());
        // B's move is queued before three turns of stepping, so the packet carrying it reaches c
        // before Gone(1, 5) marks seat 1 as gone from turn 5.
        b.Queue(Move(b.Game.Commanders[1], 70, -70));
        Step(Lockstep.TicksPerTurn * 3, c, b);
        c.Receive(Codec.Gone(1, 5));
        var events = new List<GameEvent>();
        while (c.Turn < 5 || events.Count == 0)
        {
            Assert.True(c.TryStep());
            // No hand-over may happen while c is still before turn 5.
            Assert.DoesNotContain(c.Game.Events, e => e.Type == EventType.Handover && c.Turn < 5);
            events.AddRange(c.Game.Events.FindAll(e => e.Type == EventType.Handover));
        }
        // The hand-over appears on the step that takes Tick to 5 × TicksPerTurn + 1, the first
        // step of turn 5.
        Assert.Equal(5 * Lockstep.TicksPerTurn + 1, c.Game.Tick);
        Assert.NotEmpty(c.Game.Commanders[1].Orders);     // B's last order arrived before it left
    }

    /// <summary>
    /// Builds a raw packet from one type byte followed by whatever body writes, so a test can send
    /// field values that Codec itself would never write.
    /// </summary>
    static byte[] Packet(PacketType type, Action<BinaryWriter> body)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write((byte)type);
        body(w);
        return m.ToArray();
    }

    [Fact]
    public void CodecRoundTripsAndRefusesBadCounts()
    {
        var start = Start();
        start.Alliance = new[] { 0, 0, 1 };
        start.Map = new MapSpec { Layout = MapLayout.Highlands, Richness = Richness.Sparse };
        var back = Codec.ReadStart(Codec.Start(start, 2), out var you);
        Assert.Equal(2, you);
        Assert.Equal((start.Seed, start.Map.Layout, start.Map.Richness), (back.Seed, back.Map.Layout, back.Map.Richness));
        Assert.Equal(start.Factions, back.Factions);
        Assert.Equal(start.Alliance, back.Alliance);
        Assert.Equal(start.Names, back.Names);
        Assert.Equal(start.AiTeams, back.AiTeams);
        Assert.Equal(start.AiLevels, back.AiLevels);
        // Without an Alliance, each seat gets its own team number: 0, 1 and 2 for three seats.
        Assert.Equal(new[] { 0, 1, 2 }, Codec.ReadStart(Codec.Start(Start())).Alliance);    // no alliances: one each

        Assert.Equal(("Ada", "lattice"), Codec.ReadHello(Codec.Hello("Ada", "lattice")));
        Assert.Equal((3, 40), Codec.ReadGone(Codec.Gone(3, 40)));
        Assert.Equal(PacketType.Gone, Codec.Kind(Codec.Gone(3, 40)));

        var turn = new TurnPacket { Team = 1, Turn = 9, ChecksumTurn = 7, Checksum = ulong.MaxValue };
        // The reader sets the command's Team from the packet's Team, turning 0 into 1, and reads
        // Count 50 back as 20.
        turn.Commands.Add(new Command { Type = CommandType.Produce, Team = 0, Units = new[] { 4, 5 }, X = Fix.F(1.5), Z = -3, Target = 8, DefId = "prism", Queue = true, Count = 50 });
        // An unknown DefId comes back as null, and Count 0 comes back as 1.
        turn.Commands.Add(new Command { Type = CommandType.Build, DefId = "no such thing", Count = 0 });
        var got = Codec.ReadTurn(Codec.Turn(turn));
        Assert.Equal((1, 9, 7, ulong.MaxValue), (got.Team, got.Turn, got.ChecksumTurn, got.Checksum));
        var c = got.Commands[0];
        Assert.Equal((CommandType.Produce, 1, Fix.F(1.5), (Fix)(-3), 8, "prism", true, 20), (c.Type, c.Team, c.X, c.Z, c.Target, c.DefId, c.Queue, c.Count));
        Assert.Equal(new[] { 4, 5 }, c.Units);
        Assert.Equal((1, null, 1), (got.Commands[1].Team, got.Commands[1].DefId, got.Commands[1].Count));

        // A Start packet with n seats, each written as a faction string, an int and an empty
        // string, followed by the bot count. One seat, seven seats, and three bots for two seats
        // are all refused.
        byte[] Seats(int n, int bots) => Packet(PacketType.Start, w =>
        {
            w.Write(1UL); w.Write(n);
            for (var i = 0; i < n; i++) { w.Write("meridian"); w.Write(i); w.Write(""); }
            w.Write(bots);
        });
        Assert.Throws<InvalidDataException>(() => Codec.ReadStart(Seats(1, 0)));
        Assert.Throws<InvalidDataException>(() => Codec.ReadStart(Seats(7, 0)));
        Assert.Throws<InvalidDataException>(() => Codec.ReadStart(Seats(2, 3)));
        byte[] Commands(int commands, int units) => Packet(PacketType.Turn, w =>
        {
            // The header ints are followed by the command count and then a single Move's type,
            // team and unit count. The packet ends there, so 501 commands or 2001 units must be
            // refused as soon as they are read.
            w.Write(1); w.Write(2); w.Write(-1); w.Write(0UL); w.Write(commands);
            w.Write((byte)CommandType.Move); w.Write(1); w.Write(units);
        });
        Assert.Throws<InvalidDataException>(() => Codec.ReadTurn(Commands(501, 0)));
        Assert.Throws<InvalidDataException>(() => Codec.ReadTurn(Commands(1, 2001)));
        // an unknown def index reads as none
        var unknown = Packet(PacketType.Turn, w =>
        {
            w.Write(1); w.Write(2); w.Write(-1); w.Write(0UL); w.Write(1);
            w.Write((byte)CommandType.Build); w.Write(1); w.Write(0); w.Write(0L); w.Write(0L); w.Write(0);
            // The def index written is Defs.All.Count, one past the last valid index.
            w.Write(Defs.All.Count); w.Write(false); w.Write(1);
        });
        Assert.Null(Codec.ReadTurn(unknown).Commands[0].DefId);
    }

    [Fact]
    public void AReplayRecordedThroughLockstepPlaysBackToTheSameEnd()
    {
        var start = Start();
        var (a, b) = Peers(start);
        a.Recorder = new Replay { Start = start, PlayerTeam = 0, Online = true };
        a.Queue(Move(a.Game.Commanders[0], -50, 50));
        b.Queue(Move(b.Game.Commanders[1], 50, -50));
        Step(600, a, b);
        a.Recorder.Finish(a.Game);
        var loaded = Replay.Load(a.Recorder.Save());
        // The replay's ticks match the 600 the peers stepped. Its two commands are the two queued
        // moves, and it is marked as online.
        Assert.Equal((600, a.Game.Checksum(), true), (loaded.Ticks, loaded.FinalChecksum, loaded.Online));
        Assert.Equal(2, loaded.Commands.Count);
        var player = new ReplayPlayer(loaded);
        // Matched stays null until playback has finished.
        Assert.Null(player.Matched);
        while (!player.Finished) player.Step();
        Assert.True(player.Matched);
    }

    [Fact]
    public void AReplayOfAnotherKindOrVersionOrWithABadCountIsRefused()
    {
        var saved = new Replay { Start = Start() }.Save();
        // Copies the saved bytes and overwrites four of them at offset at with value, in the
        // platform's byte order.
        byte[] Patched(int at, int value)
        {
            var copy = (byte[])saved.Clone();
            BitConverter.GetBytes(value).CopyTo(copy, at);
            return copy;
        }
        Assert.NotNull(Replay.Load(saved));
        // Overwriting the first four bytes, the next four, or the last four (with -1) must each
        // make Load throw.
        Assert.Throws<InvalidDataException>(() => Replay.Load(Patched(0, 0x12345678)));
        Assert.Throws<InvalidDataException>(() => Replay.Load(Patched(4, 1)));
        Assert.Throws<InvalidDataException>(() => Replay.Load(Patched(saved.Length - 4, -1)));
    }
}
