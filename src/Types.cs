/*
 * Declares the enums shared across the simulation: weapon arcs, targeting, unit classes,
 * difficulty, events, orders, commands, packet kinds and unit roles.
 */
namespace FluxWar.Sim
{
    public enum Arc { Low, High, Drop, Homing }
    public enum Targets { Ground, Air, Both }
    public enum UnitClass { Structure, Bot, Vehicle, Air }
    public enum Kind { Unit, Building }
    /// <summary>
    /// ReplayPlayer casts the stored AI levels to this enum, so reordering its members changes the
    /// difficulty a saved replay plays back with.
    /// </summary>
    public enum Difficulty { Easy, Normal, Hard }

    public enum EventType { Fire, Beam, Blast, Impact, Death, Built, Produced, Attacked, Message, Promoted, Handover, Gift, Ping }

    public enum OrderType { Move, AttackMove, Attack, Build, Reclaim }

    /// <summary>
    /// Explicit byte values keep each packet kind's number fixed even if members are reordered.
    /// </summary>
    public enum PacketType : byte
    {
        Hello = 1, Start = 2, Turn = 3, Bye = 4, Room = 5, Gone = 6
    }

    public enum CommandType { Move, AttackMove, Attack, Build, Reclaim, Stop, Produce, Dequeue, SetRally, Resign, Handover, Give, Ping, Repeat }

    public enum Role
    { Commander, Builder, Raider, Tank, Artillery, AntiAir, Fighter, Bomber, Extractor, Generator, Storage, BotLab, Factory, Airfield, Defense, AirDefense, Assist, Radar }
}
