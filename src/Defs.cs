/*
 * Holds plain data records for unit and structure definitions, their weapons and factions, plus
 * small checks derived from those fields. A Def may carry a WeaponDef, whose CanHit reads the
 * target Def's Air flag.
 */
using System.Collections.Generic;

namespace FluxWar.Sim;

public sealed class WeaponDef
    {
        public Fix Range, Damage, Reload, Speed, Splash, Size;
        public Arc Arc;
        public Targets Targets;
        public int Color;
        public bool Beam;
        public Fix ChargePerShot;

        /// <summary>
        /// An air target is hit unless Targets is Ground, and any other target is hit unless
        /// Targets is Air, so any other Targets value hits both.
        /// </summary>
        public bool CanHit(Def target)
            => target.Air ? Targets != Targets.Ground : Targets != Targets.Air;
    }

public sealed class Def
    {
        public string Id, Name, Desc, Faction;
        public int Index;
        public Role Role;
        public Kind Kind;
        public UnitClass Class;
        public Fix Ore, Charge, Work, Hp;
        public Fix Radius, Height, Sight, Speed, Turn = 3;
        public WeaponDef Weapon;
        public Fix BuildPower, BuildRange = 6;
        public string[] BuildOptions;
        public Fix OreIncome, ChargeIncome, Storage;
        public Fix RadarRange;
        public bool NeedsDeposit, Hover;
        public string Hotkey;
        public Fix Regen, BlastDamage, BlastRadius;
        internal Role? BuiltAt;
        internal bool BuildsStructures;
        internal bool FromBuilding;

        public bool Commander => Role == Role.Commander;
        /// <summary>
        /// Three roles count here: Factory, BotLab and Airfield.
        /// </summary>
        public bool Factory => Role is Role.Factory or Role.BotLab or Role.Airfield;
        public bool IsUnit => Kind == Kind.Unit;
        public bool Air => Class == UnitClass.Air;
    }

public sealed class Faction
    {
        public string Id, Name, Tagline;
        public readonly Dictionary<Role, string> Roles = new();
        public string[] Traits;
    }
