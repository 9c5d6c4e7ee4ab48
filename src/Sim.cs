/*
 * Defines the plain data the simulation passes around: events emitted during a tick, per-tick
 * player commands, unit orders, economy and statistics records, wrecks, entities, projectiles, and
 * 2D/3D vectors built on Fix. Per-player arrays in Wreck and Entity are sized by the player count
 * and indexed by team number, the same index Fog.Update writes through. Each Entity holds its own
 * list of Orders and its build Queue. Distances go through Fix.Hypot or Fix.Sqrt, so they stay
 * bit-identical across machines.
 */
using System;
using System.Collections.Generic;

namespace FluxWar.Sim
{
    // --- Events ------------------------------------------------------------

    /// <summary>One-shot things that happened during a tick, for the views to consume.</summary>
    public sealed class GameEvent
    {
        public EventType Type;
        public int Recipient = -1;       // -1 = everyone
        public int From = -1;            // -1 = no one
        public FVec3 Pos;
        public FVec3 Dir;
        public FVec3 To;
        public Entity Entity;
        public Fix Size;
        public bool HitUnit;
        public string Text;
    }

    // --- Commands ----------------------------------------------------------

    /// <summary>One player's instruction for one tick.</summary>
    public sealed class Command
    {
        public int Team;
        public CommandType Type;
        /// <summary>
        /// Defaults to an empty array, so code reading Units never meets null.
        /// </summary>
        public int[] Units = Array.Empty<int>();
        public Fix X, Z;
        public int Target;
        public string DefId;
        public int Count = 1;
        public bool Queue;
    }

    /// <summary>What a unit is told to do.</summary>
    public sealed class Order
    {
        public OrderType Type;
        public Fix X, Z;            // Move / AttackMove / Build
        public Entity Target;       // Attack
        public string DefId;    // Build
        public Entity Site;      // Build: construct this site instead of spawning a new one here
        public Wreck Wreck;    // Reclaim

        /// <summary>
        /// Each factory sets only the fields its order type uses; the rest keep their defaults.
        /// </summary>
        public static Order Move(Fix x, Fix z) { return new Order { Type = OrderType.Move, X = x, Z = z, }; }
        public static Order AttackMove(Fix x, Fix z) { return new Order { Type = OrderType.AttackMove, X = x, Z = z, }; }
        public static Order Attack(Entity t) { return new Order { Type = OrderType.Attack, Target = t }; }
        public static Order Build(string defId, Fix x, Fix z, Entity site = null) { return new Order { Type = OrderType.Build, DefId = defId, X = x, Z = z, Site = site }; }
        public static Order Reclaim(Wreck w) { return new Order { Type = OrderType.Reclaim, Wreck = w }; }
    }

    public sealed class Eco
    {
        /// <summary>
        /// Both stockpiles start full at their caps of 1000 through the implicit int conversion.
        /// </summary>
        public Fix Ore = 1000, Charge = 1000, OreMax = 1000, ChargeMax = 1000;
        public Fix OreIn, ChargeIn, OreOut, ChargeOut;
        /// <summary>This tick's spending, to tally into <see cref="Stats"/>.</summary>
        public Fix SpentOre, SpentCharge;
    }

    public sealed class Production
    {
        public string DefId;
        public Fix Progress;
    }

    /// <summary>One entry of a player's battle-record table.</summary>
    public sealed class Stats
    {
        public int UnitsMade, StructuresBuilt, Destroyed, UnitsLost, StructuresLost;
        public Fix OreGained, ChargeGained;
        public Fix OreSpent, ChargeSpent;
        public Fix DamageDealt;
    }

    /// <summary>Remnants of a dead structure, holding <see cref="Ore"/> that can be reclaimed.</summary>
    public sealed class Wreck
    {
        public readonly int Id;
        public FVec3 Pos;
        public Fix Heading;
        public Fix Ore;          // remaining
        public Fix MaxOre;
        public Fix Radius;
        public bool Dead;
        public readonly bool[] SeenBy;

        /// <summary>
        /// SeenBy holds one flag per player, all false until Fog.Update marks them.
        /// </summary>
        public Wreck(int id, int players) { Id = id; SeenBy = new bool[players]; }
    }

    /// <summary>A unit or structure in the world.</summary>
    public sealed class Entity
    {
        public readonly int Id;
        public readonly Def Def;
        public readonly int Team;
        public FVec3 Pos;
        public Fix Heading;                 // hull yaw
        public Fix TurretYaw;
        public Fix Hp;
        public Fix Cooldown;
        public Entity Target;
        public Fix Retarget;
        public Production Producing;
        public FVec2? Rally;
        public bool Repeat;
        public bool Dead;
        public FVec3? Beam;
        public bool Stalled;
        public Fix StuckT;
        public bool NoCharge;

        /// <summary>Construction progress; complete at 1.</summary>
        public Fix Built = Fix.One;
        public bool IsUnit { get { return Def.IsUnit; } }
        /// <summary>
        /// Built defaults to One, so a new entity counts as complete unless the caller lowers
        /// Built.
        /// </summary>
        public bool Complete { get { return Built >= Fix.One; } }

        /// <summary>Per-player visibility, rewritten by Fog.Update every tick.</summary>
        public readonly bool[] VisibleTo;

        /// <summary>Per-player: set once that player has seen this entity.</summary>
        public readonly bool[] SeenBy;

        /// <summary>Per-player: on that player's radar while out of sight.</summary>
        public readonly bool[] OnRadar;

        public Fix Xp;
        public int Kills;
        public int Rank;
        public static readonly string[] RankNames = { "Recruit", "Veteran", "Elite", "Legendary" };
        public static readonly Fix HpPerRank = Fix.F(0.1), DamagePerRank = Fix.F(0.15);
        /// <summary>
        /// Four entries, matching RankNames index for index.
        /// </summary>
        public static readonly int[] RankAt = { 0, 1, 3, 6 };

        /// <summary>
        /// team must be below players, because the owner's flags are set by index.
        /// </summary>
        public Entity(int id, Def def, int team, int players)
        {
            VisibleTo = new bool[players];
            SeenBy = new bool[players];
            OnRadar = new bool[players];
            Id = id;
            Def = def;
            Team = team;
            // Starts at Def.Hp, which equals MaxHp while Rank is 0.
            Hp = def.Hp;
            // The owner always sees and has seen its own entity.
            VisibleTo[team] = SeenBy[team] = true;
        }

        /// <summary>
        /// Each rank adds a tenth of base Hp, so Rank 2 gives about 1.2 × Def.Hp.
        /// </summary>
        public Fix MaxHp { get { return Rank == 0 ? Def.Hp : Def.Hp * (Fix.One + HpPerRank * Rank); } }
        /// <summary>
        /// Rank 3 gives 1 + 0.15 × 3 = 1.45.
        /// </summary>
        public Fix DamageMul { get { return Fix.One + DamagePerRank * Rank; } }

        public Fix DistTo(Fix x, Fix z) { return Fix.Hypot(Pos.X - x,Pos.Z - z); }
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<string> Queue = new List<string>();
        /// <summary>
        /// Any real distance compares below this starting value.
        /// </summary>
        public Fix LastDist = Fix.MaxValue;
        /// <summary>
        /// Starts at the most negative practical value, so any real value compares above it.
        /// </summary>
        public Fix LastHit = -Fix.MaxValue;
        public List<FVec2> Path = new List<FVec2>();
        /// <summary>
        /// A new entity has an empty Path that is already counted as reached.
        /// </summary>
        public bool PathReached = true;
        public FVec2? PathGoal;                                     // what Path was computed toward
        public Fix PathAge;

    }

    public sealed class Projectile
    {
        public int Id;
        public FVec3 Pos, Vel;
        public int Team;
        public Fix Damage, Splash, Size, Life;
        public int Color;
        public bool Trail;
        public Arc Arc;
        public Entity Homing;
        public Entity Owner;
        public bool Done;
    }

    public struct FVec3
    {
        public Fix X, Y, Z;
        public FVec3(Fix x, Fix y, Fix z) { X = x; Y = y; Z = z; }
        public static FVec3 operator +(FVec3 a, FVec3 b) { return new FVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static FVec3 operator -(FVec3 a, FVec3 b) { return new FVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static FVec3 operator *(FVec3 a, Fix s) { return new FVec3(a.X * s, a.Y * s, a.Z * s); }
        /// <summary>
        /// Fix.Sqrt of the sum of squares, in the same 16.16 units.
        /// </summary>
        public Fix Length { get { return Fix.Sqrt(X * X + Y * Y + Z * Z); } }
        public Fix DistTo(FVec3 o) { return (this-o).Length; }
        /// <summary>
        /// Ignores Y and measures only across the ground plane.
        /// </summary>
        public Fix FlatDist(Fix x, Fix z) { return Fix.Hypot(X - x, Z - z); }
        /// <summary>
        /// A zero-length vector comes back unchanged, because dividing by a zero Fix would throw.
        /// </summary>
        public FVec3 Normalized() { Fix l = Length; return l.Raw == 0 ? this : new FVec3(X / l, Y / l, Z / l); }
        public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ")"; }
    }

    public struct FVec2
    {
        public Fix X, Z;
        public FVec2(Fix x, Fix z) { X = x; Z = z; }
        /// <summary>
        /// Horizontal distance, the same Hypot measure used by Entity.DistTo.
        /// </summary>
        public Fix DistTo(FVec2 o) { return Fix.Hypot(X - o.X, Z - o.Z); }
        public Fix DistTo(Fix x, Fix z) { return Fix.Hypot(X - x, Z - z); }
        public override string ToString() { return "(" + X + ", " + Z + ")"; }
    }
}
