/*
 * Builds the static catalogue of faction and def data the simulation reads. The static constructor
 * authors two factions, each as a list of Def objects filled in by small lambdas, and hands each
 * list to Register. Register derives a role-to-id map per faction and gives every def its faction
 * id, a global index equal to its position in All, and for buildings the structure class and
 * hotkeys. It also wires build menus: factory buildings list the units whose BuiltAt matches their
 * role, and structure builders share one array of structure ids. Get and the public collections
 * are the read side, all filled once during type initialization.
 */
namespace FluxWar.Sim;

/// <summary>Def tables.</summary>
public static class Defs
{
    /// <summary>All defs by id, across every faction.</summary>
    public static readonly Dictionary<string, Def> ById = new();
    /// <summary>
    /// Every def from every faction in registration order; a def's Index is set to All.Count just
    /// before it is appended, so All[d.Index] is that def.
    /// </summary>
    public static readonly List<Def> All = new();              // sim indices, in order
    /// <summary>
    /// Keyed by faction id and written once per Register call, so a repeated faction id would
    /// replace the earlier entry here while FactionList would hold both.
    /// </summary>
    public static readonly Dictionary<string, Faction> Factions = new();
    /// <summary>
    /// Factions in registration order: meridian first, then lattice.
    /// </summary>
    public static readonly List<Faction> FactionList = new();

    /// <summary>
    /// Parallel to StructureKeys: the role at position i gets hotkey StructureKeys[i]. Register
    /// requires each faction to define a def for every one of these ten roles.
    /// </summary>
    private static readonly Role[] StructureRoles =
    {
        Role.Extractor, Role.Generator, Role.Storage, Role.BotLab, Role.Factory,
        Role.Airfield, Role.Defense, Role.AirDefense, Role.Assist, Role.Radar,
    };

    /// <summary>
    /// One key per StructureRoles entry, so both arrays must keep the same length and order;
    /// Role.Extractor at position 0 maps to Z, Role.Radar at position 9 to J.
    /// </summary>
    private static readonly string[] StructureKeys = { "Z", "X", "C", "V", "B", "N", "F", "G", "H", "J" };
    /// <summary>
    /// Unit hotkeys by position among the defs built at one role; a role with more than five such
    /// units would index past the end and throw during Register.
    /// </summary>
    private static readonly string[] UnitKeys = { "Z", "X", "C", "V", "B" };

    /// <summary>
    /// Plain dictionary lookup: an unknown id throws KeyNotFoundException rather than returning
    /// null. Ids from both factions share this one map.
    /// </summary>
    public static Def Get(string id) => ById[id];

    /// <summary>
    /// Static field initializers run before this body, so the dictionaries, lists and key arrays
    /// already exist when Register uses them. Call order sets faction order and index ranges:
    /// Meridian defs take the first indices in All and Lattice defs follow.
    /// </summary>
    static Defs()
    {
        // One Fix value reused as Regen for every Lattice def, set either in an object initializer
        // or inside the lambda; no Meridian def receives it.
        var regen = F(0.01);

        // ---------------------------------------------------------------- MERIDIAN
        // Industrial veterans: armor, ballistics, honest metal. No fancy tricks.
        Register("meridian", "Meridian", "Industrial armor and honest gunpowder.", new[]
        {
            "Ballistic shells: dodgeable, arc over hills, splash damage",
            "Weapons cost nothing to fire",
            "Lobber artillery fires over rock; Anvil bombers level bases",
            "Many small, cheap Sun Arrays",
        }, new()
        {
            // --- mobile ---
            Set(new Def { Kind = Kind.Unit, Class = UnitClass.Bot, BuildsStructures = true }, d =>
            {
                // Created with a plain initializer instead of Unit, so BuiltAt is never assigned
                // for this def; the lambda fills in everything else.
                d.Id = "architect"; d.Name = "Architect"; d.Role = Role.Commander;
                d.Desc = "Your commander. Builds, fights (ground and air), and generates a trickle of resources. Lose it and you lose the war.";
                // Ore and Charge of zero with Work 1: the commander is authored as costing
                // nothing.
                d.Ore = 0; d.Charge = 0; d.Work = 1;
                d.Hp = 3200;
                d.Radius = F(1.8); d.Height = F(3.6);
                d.Sight = 34; d.Speed = 7; d.Turn = F(3.5);
                // Besides the Lattice Prime, this is the only mobile def here with OreIncome,
                // ChargeIncome and Storage; its ChargeIncome of 20 equals one Sun Array's.
                d.BuildPower = 3; d.BuildRange = 10; d.OreIncome = F(1.5); d.ChargeIncome = 20;
                d.Storage = 1000;
                // BlastDamage and BlastRadius appear only here, on the Lattice Prime and on the
                // Reactor.
                d.BlastDamage = 2500; d.BlastRadius = 10;
                // Arguments run range, damage, reload, speed, arc, splash, size, color: here range
                // 22, damage 70, reload 1.1, projectile speed 60, no splash, size 0.35, with
                // targets widened from the Ground default to Both.
                d.Weapon = W(22, 70, 1.1, 60, Arc.Low, 0, 0.35, 0xFFE28A, targets: Targets.Both);
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                // BuildsStructures is set in the lambda because Unit() only fills Kind, Class and
                // BuiltAt; Register later gives this def the faction's structure id list as
                // BuildOptions.
                d.Id = "rigger"; d.Name = "Rigger"; d.Role = Role.Builder; d.BuildsStructures = true;
                d.Desc = "Walking builder. Cheaper and slower than a Drone.";
                d.Ore = 70; d.Charge = 600; d.Work = 14; d.Hp = 260;
                d.Radius = F(1.0); d.Height = F(1.6); d.Sight = 24; d.Speed = 7; d.Turn = 4;
                // Fractional values such as BuildPower 1.2 go through F, while whole values such
                // as BuildRange 7 are assigned directly.
                d.BuildPower = F(1.2); d.BuildRange = 7;
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "skitter"; d.Name = "Skitter"; d.Role = Role.Raider;
                d.Desc = "Fast, cheap raider. Great for picking off extractors.";
                d.Ore = 45; d.Charge = 450; d.Work = 10; d.Hp = 220;
                d.Radius = F(0.9); d.Height = F(1.2); d.Sight = 28; d.Speed = 14; d.Turn = 6;
                // Targets is omitted, so W applies its Ground default; beam is false and
                // chargePerShot stays 0.
                d.Weapon = W(15, 15, 0.4, 70, Arc.Low, 0, 0.2, 0x9EFFA0);
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "flakker"; d.Name = "Flakker"; d.Role = Role.AntiAir;
                d.Desc = "Anti-air walker. Homing missiles for anything that flies; useless against the ground.";
                d.Ore = 70; d.Charge = 700; d.Work = 14; d.Hp = 300;
                d.Radius = F(1.0); d.Height = F(1.5); d.Sight = 32; d.Speed = 8; d.Turn = 4;
                // Arc.Homing paired with Air targets, the same pairing the Talon and Skyguard use.
                d.Weapon = W(30, 45, 1.2, 40, Arc.Homing, 0, 0.25, 0xFFD080, targets: Targets.Air);
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "brute"; d.Name = "Brute"; d.Role = Role.Tank;
                d.Desc = "Heavy assault walker. Slow and short-ranged, but it hits hard and takes a beating.";
                d.Ore = 180; d.Charge = 1700; d.Work = 32; d.Hp = 1600;
                d.Radius = F(1.7); d.Height = F(2.6); d.Sight = 26; d.Speed = 5; d.Turn = 2;
                // The Brute is the only Meridian walker with splash (2.0); elsewhere the Warden
                // has 1.5, the Bastion 1.0, and the Lobber and Anvil 5.
                d.Weapon = W(16, 140, 1.8, 60, Arc.Low, 2.0, 0.45, 0xFFA040);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                // Hover is set only on three ground vehicles in this table: Drone, Weaver and
                // Skimmer.
                d.Id = "drone"; d.Name = "Drone"; d.Role = Role.Builder; d.BuildsStructures = true; d.Hover = true;
                d.Desc = "Hovering builder. Expands your economy and reclaims wreckage.";
                d.Ore = 90; d.Charge = 800; d.Work = 18; d.Hp = 320;
                d.Radius = F(1.1); d.Height = F(1.6); d.Sight = 26; d.Speed = 9; d.Turn = 4;
                d.BuildPower = F(1.5); d.BuildRange = 8;
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "rattler"; d.Name = "Rattler"; d.Role = Role.Raider;
                d.Desc = "Fast scout car with a rattling machine gun. Sees far, dies quickly.";
                d.Ore = 60; d.Charge = 550; d.Work = 10; d.Hp = 300;
                d.Radius = F(1.1); d.Height = F(1.1); d.Sight = 36; d.Speed = 17; d.Turn = 5;
                // Reload 0.25 is the shortest among Meridian weapons, matched by the Lattice
                // Skimmer.
                d.Weapon = W(14, 12, 0.25, 80, Arc.Low, 0, 0.15, 0xFFF0A0);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "warden"; d.Name = "Warden"; d.Role = Role.Tank;
                d.Desc = "Armored battle tank. The backbone of an army.";
                d.Ore = 130; d.Charge = 1300; d.Work = 24; d.Hp = 950;
                // Speed and Turn go through F for their fractional values 7.5 and 2.4.
                d.Radius = F(1.5); d.Height = F(1.8); d.Sight = 28; d.Speed = F(7.5); d.Turn = F(2.4);
                d.Weapon = W(22, 75, 1.6, 55, Arc.Low, 1.5, 0.35, 0xFFB04A);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "lobber"; d.Name = "Lobber"; d.Role = Role.Artillery;
                d.Desc = "Long-range artillery. Shells arc over hills; slow targets beware.";
                d.Ore = 160; d.Charge = 1600; d.Work = 30; d.Hp = 380;
                d.Radius = F(1.4); d.Height = F(1.7); d.Sight = 30; d.Speed = 6; d.Turn = 2;
                // Arc.High with range 50, the longest Meridian range, and splash 5.
                d.Weapon = W(50, 120, 3.6, 45, Arc.High, 5, 0.5, 0xFF6A3A);
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "kite"; d.Name = "Kite"; d.Role = Role.Builder; d.BuildsStructures = true;
                d.Desc = "Flying builder. Reaches distant deposits fast, but it's fragile and pricey.";
                d.Ore = 140; d.Charge = 1600; d.Work = 26; d.Hp = 220;
                d.Radius = F(1.2); d.Height = F(0.8); d.Sight = 30; d.Speed = 12; d.Turn = 3;
                // BuildPower 1 is below the Rigger's 1.2 and the Drone's 1.5, although the Kite
                // costs more ore and charge than either.
                d.BuildPower = 1; d.BuildRange = 8;
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "talon"; d.Name = "Talon"; d.Role = Role.Fighter;
                d.Desc = "Fighter. Hunts enemy aircraft with homing missiles; can't attack the ground.";
                d.Ore = 110; d.Charge = 1800; d.Work = 24; d.Hp = 260;
                d.Radius = F(1.1); d.Height = F(0.7); d.Sight = 34; d.Speed = 22; d.Turn = F(3.5);
                d.Weapon = W(18, 40, 0.7, 50, Arc.Homing, 0, 0.2, 0xFFF0A0, targets: Targets.Air);
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "anvil"; d.Name = "Anvil"; d.Role = Role.Bomber;
                d.Desc = "Bomber. Flies over its target and drops heavy bombs. Wrecks bases; needs fighter cover.";
                d.Ore = 200; d.Charge = 2600; d.Work = 36; d.Hp = 520;
                d.Radius = F(1.6); d.Height = F(0.9); d.Sight = 30; d.Speed = 13; d.Turn = F(2.2);
                // Range 2.5, speed 0 and Arc.Drop, with damage 220 and splash 5; the Lattice Lumen
                // uses the same range, reload and splash.
                d.Weapon = W(2.5, 220, 2.2, 0, Arc.Drop, 5, 0.6, 0xFFA040);
            }),
            // --- structures ---
            Set(new Def { Kind = Kind.Building }, d =>
            {
                // Buildings start from a plain Kind.Building initializer. Register later
                // overwrites Class with UnitClass.Structure and picks the hotkey from Role;
                // Extractor gives Z.
                d.Id = "extractor"; d.Name = "Extractor"; d.Role = Role.Extractor; d.NeedsDeposit = true;
                d.Desc = "Pulls ore from a deposit. Must be placed on an ore deposit.";
                d.Ore = 50; d.Charge = 500; d.Work = 12; d.Hp = 420;
                d.Radius = F(2.2); d.Height = F(2.4); d.Sight = 16;
                // OreIncome 2.5 per extractor, above the commander's 1.5.
                d.OreIncome = F(2.5);
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "generator"; d.Name = "Sun Array"; d.Role = Role.Generator;
                d.Desc = "Produces charge. Cheap, fragile, and you will want lots of them.";
                // Charge cost of 0, so this building is paid for in ore alone.
                d.Ore = 140; d.Charge = 0; d.Work = 18; d.Hp = 300;
                d.Radius = F(2.4); d.Height = F(1.2); d.Sight = 14;
                // ChargeIncome 20 per array, half of a Lattice Reactor's 40.
                d.ChargeIncome = 20;
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "capacitor"; d.Name = "Silo"; d.Role = Role.Storage;
                d.Desc = "Raises ore and charge storage by 1000.";
                d.Ore = 120; d.Charge = 400; d.Work = 14; d.Hp = 600;
                d.Radius = F(2.2); d.Height = F(2.6); d.Sight = 14;
                // Storage 1000 is also written into Desc; the text and the number are separate and
                // must be edited together.
                d.Storage = 1000;
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "walkeryard"; d.Name = "Walker Yard"; d.Role = Role.BotLab;
                d.Desc = "Builds walkers: cheap, slower units that handle hills well. The cheapest way to start an army.";
                d.Ore = 380; d.Charge = 900; d.Work = 50; d.Hp = 2200;
                d.Radius = F(4.5); d.Height = F(3.5); d.Sight = 22;
                // BuildPower 1.8, below the 2 of the Foundry and Airstrip.
                d.BuildPower = F(1.8);
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "foundry"; d.Name = "Foundry"; d.Role = Role.Factory;
                d.Desc = "Builds vehicles: faster and tougher than walkers, and pricier. Right-click the ground to set a rally point.";
                d.Ore = 550; d.Charge = 1200; d.Work = 70; d.Hp = 3000;
                d.Radius = F(5.5); d.Height = 4; d.Sight = 22;
                d.BuildPower = 2;
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "airstrip"; d.Name = "Airstrip"; d.Role = Role.Airfield;
                d.Desc = "Builds aircraft. Expensive, but nothing else reaches the whole map so fast.";
                d.Ore = 700; d.Charge = 2400; d.Work = 90; d.Hp = 2200;
                d.Radius = F(5.5); d.Height = 2; d.Sight = 26;
                d.BuildPower = 2;
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "bastion"; d.Name = "Bastion"; d.Role = Role.Defense;
                d.Desc = "Defensive cannon tower. Ground targets only.";
                d.Ore = 140; d.Charge = 1400; d.Work = 34; d.Hp = 1500;
                d.Radius = F(1.8); d.Height = F(3.4); d.Sight = 32;
                // Targets defaults to Ground, which is what Desc states.
                d.Weapon = W(30, 85, 1.3, 65, Arc.Low, 1.0, 0.35, 0xFFE28A);
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "skyguard"; d.Name = "Skyguard"; d.Role = Role.AirDefense;
                d.Desc = "Anti-air missile tower. Long reach against aircraft; can't hit the ground.";
                d.Ore = 130; d.Charge = 1300; d.Work = 28; d.Hp = 1100;
                d.Radius = F(1.6); d.Height = F(3.6); d.Sight = 36;
                d.Weapon = W(36, 55, 1.0, 45, Arc.Homing, 0, 0.28, 0xFFD080, targets: Targets.Air);
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "crane"; d.Name = "Crane"; d.Role = Role.Assist;
                d.Desc = "Nano tower. Can't move or be ordered: it helps on its own with anything of yours in reach, building structures, speeding up factories and repairing.";
                d.Ore = 190; d.Charge = 1000; d.Work = 24; d.Hp = 650;
                d.Radius = F(1.5); d.Height = F(3.4); d.Sight = 22;
                // BuildRange 18 is beyond any mobile builder's 7 to 10. BuildsStructures is not
                // set, so Register does not give this tower the structure id list.
                d.BuildPower = 1; d.BuildRange = 18;
            }),
            Set(new Def { Kind = Kind.Building }, d =>
            {
                d.Id = "dish"; d.Name = "Dish"; d.Role = Role.Radar;
                d.Desc = "Radar. Shows enemies within its range as blips: you know something's there, not what. Cheap and fragile.";
                d.Ore = 60; d.Charge = 650; d.Work = 12; d.Hp = 300;
                d.Radius = F(1.3); d.Height = F(4.2); d.Sight = 20;
                // RadarRange 64 is kept separate from Sight 20; the Lattice Beacon uses the same
                // 64.
                d.RadarRange = 64;
            }),
        });

        // ---------------------------------------------------------------- LATTICE
        // Quiet benefactors: instant-hit beams, everything mends, at a charge cost.
        Register("lattice", "Lattice", "Grown crystal and focused light.", new[]
        {
            "Instant-hit beams: never miss, but need line of sight",
            "Every shot drains charge; weapons get first claim on the last 150",
            "Everything slowly self-repairs out of combat",
            "Few, powerful Reactors that explode when destroyed",
        }, new()
        {
            Set(new Def { Kind = Kind.Unit, Class = UnitClass.Bot, BuildsStructures = true, Regen = regen },
                d =>
                {
                    d.Id = "prime"; d.Name = "Prime"; d.Role = Role.Commander;
                    d.Desc = "Your commander. Builds, fires a charge-fed beam (ground and air), and slowly mends itself. Lose it and you lose the war.";
                    d.Ore = 0; d.Charge = 0; d.Work = 1;
                    d.Hp = 3000;
                    d.Radius = F(1.8); d.Height = F(3.8);
                    // Speed 7.5 and Turn 3.8, slightly above the Architect's 7 and 3.5.
                    d.Sight = 34; d.Speed = F(7.5); d.Turn = F(3.8);
                    d.BuildPower = 3; d.BuildRange = 10; d.OreIncome = F(1.5); d.ChargeIncome = 20;
                    d.Storage = 1000;
                    d.BlastDamage = 2500; d.BlastRadius = 10;
                    // As with every beam weapon here, speed is 0. chargePerShot 12 is converted by
                    // F like the other numbers, and targets is widened to Both.
                    d.Weapon = W(22, 62, 0.9, 0, Arc.Low, 0, 0.3, 0xFFF4C0, beam: true, chargePerShot: 12, targets: Targets.Both);
                }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                // Regen is assigned in the lambda because Unit() cannot take it; Lattice buildings
                // pass it in their initializer instead.
                d.Id = "tender"; d.Name = "Tender"; d.Role = Role.Builder; d.BuildsStructures = true; d.Regen = regen;
                d.Desc = "Striding builder. Cheaper and slower than a Weaver.";
                d.Ore = 75; d.Charge = 580; d.Work = 14; d.Hp = 250;
                d.Radius = F(1.0); d.Height = F(1.6); d.Sight = 24; d.Speed = F(7.5); d.Turn = 4;
                d.BuildPower = F(1.2); d.BuildRange = 7;
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "flicker"; d.Name = "Flicker"; d.Role = Role.Raider; d.Regen = regen;
                d.Desc = "Very fast beam raider. Never misses, but every shot costs a little charge.";
                d.Ore = 50; d.Charge = 500; d.Work = 10; d.Hp = 225;
                d.Radius = F(0.9); d.Height = 1; d.Sight = 30; d.Speed = F(15.5); d.Turn = F(6.5);
                // Beam charge costs here range from 1 on the Skimmer to 70 on the Lancer; this one
                // costs 2.
                d.Weapon = W(14, 14, 0.30, 0, Arc.Low, 0, 0.15, 0x9FF7FF, beam: true, chargePerShot: 2);
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "glint"; d.Name = "Glint"; d.Role = Role.AntiAir; d.Regen = regen;
                d.Desc = "Anti-air strider. Its beam snaps aircraft out of the sky; it can't target the ground.";
                d.Ore = 75; d.Charge = 700; d.Work = 14; d.Hp = 280;
                d.Radius = F(1.0); d.Height = F(1.6); d.Sight = 32; d.Speed = F(8.5); d.Turn = 4;
                d.Weapon = W(28, 38, 1.0, 0, Arc.Low, 0, 0.25, 0xC0F0FF, beam: true, chargePerShot: 6, targets: Targets.Air);
            }),
            Set(Unit(UnitClass.Bot, Role.BotLab), d =>
            {
                d.Id = "bulwark"; d.Name = "Bulwark"; d.Role = Role.Tank; d.Regen = regen;
                d.Desc = "Heavy strider. Slow, short-ranged, enormously tough, and it mends between fights.";
                d.Ore = 190; d.Charge = 1750; d.Work = 32; d.Hp = 1700;
                d.Radius = F(1.7); d.Height = F(2.8); d.Sight = 26; d.Speed = 5; d.Turn = 2;
                // Stats close to the Brute's (15 range, 130 damage, 1.8 reload versus 16, 140,
                // 1.8), but this beam has no splash and costs 20 charge per shot.
                d.Weapon = W(15, 130, 1.8, 0, Arc.Low, 0, 0.45, 0xE0B0FF, beam: true, chargePerShot: 20);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "weaver"; d.Name = "Weaver"; d.Role = Role.Builder; d.BuildsStructures = true; d.Hover = true; d.Regen = regen;
                d.Desc = "Floating builder. Quicker than a Drone but a little more fragile.";
                d.Ore = 95; d.Charge = 750; d.Work = 17; d.Hp = 320;
                d.Radius = F(1.1); d.Height = F(1.6); d.Sight = 27; d.Speed = F(10.5); d.Turn = F(4.5);
                // BuildRange 9, one more than the Drone's 8.
                d.BuildPower = F(1.5); d.BuildRange = 9;
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "skimmer"; d.Name = "Skimmer"; d.Role = Role.Raider; d.Hover = true; d.Regen = regen;
                d.Desc = "Hovering scout. The fastest thing on the ground, with a pin-prick beam and long sight.";
                d.Ore = 65; d.Charge = 560; d.Work = 10; d.Hp = 280;
                d.Radius = F(1.1); d.Height = 1; d.Sight = 38; d.Speed = F(18.0); d.Turn = 5;
                d.Weapon = W(13, 10, 0.25, 0, Arc.Low, 0, 0.12, 0x9FF7FF, beam: true, chargePerShot: 1);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "prism"; d.Name = "Prism"; d.Role = Role.Tank; d.Regen = regen;
                d.Desc = "Heavy beam walker. Hits instantly and hard, but drains charge and needs a clear line of sight.";
                d.Ore = 150; d.Charge = 1450; d.Work = 26; d.Hp = 1150;
                d.Radius = F(1.6); d.Height = F(2.2); d.Sight = 28; d.Speed = F(6.5); d.Turn = F(2.2);
                d.Weapon = W(21, 112, 2.0, 0, Arc.Low, 0, 0.35, 0xD4A0FF, beam: true, chargePerShot: 22);
            }),
            Set(Unit(UnitClass.Vehicle, Role.Factory), d =>
            {
                d.Id = "lancer"; d.Name = "Lancer"; d.Role = Role.Artillery; d.Regen = regen;
                d.Desc = "Long-range sniper beam. Devastating single shots, but it needs line of sight and a spotter, and it is charge hungry.";
                d.Ore = 175; d.Charge = 1750; d.Work = 32; d.Hp = 480;
                d.Radius = F(1.3); d.Height = F(1.8); d.Sight = 32; d.Speed = 6; d.Turn = 2;
                // Range 46 and damage 210 with reload 4.5, at 70 charge per shot, the largest
                // chargePerShot in the table.
                d.Weapon = W(46, 210, 4.5, 0, Arc.Low, 0, 0.4, 0xFFFFFF, beam: true, chargePerShot: 70);
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "wisp"; d.Name = "Wisp"; d.Role = Role.Builder; d.BuildsStructures = true; d.Regen = regen;
                d.Desc = "Flying builder. Reaches distant deposits fast, but it's fragile and pricey.";
                d.Ore = 140; d.Charge = 1550; d.Work = 26; d.Hp = 210;
                d.Radius = F(1.2); d.Height = F(0.8); d.Sight = 30; d.Speed = F(12.5); d.Turn = 3;
                d.BuildPower = 1; d.BuildRange = 8;
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "shard"; d.Name = "Shard"; d.Role = Role.Fighter; d.Regen = regen;
                d.Desc = "Fighter. Duels other aircraft with a rapid beam; can't attack the ground.";
                d.Ore = 110; d.Charge = 1750; d.Work = 24; d.Hp = 250;
                d.Radius = F(1.1); d.Height = F(0.7); d.Sight = 34; d.Speed = 23; d.Turn = F(3.6);
                d.Weapon = W(16, 34, 0.6, 0, Arc.Low, 0, 0.2, 0xC0F0FF, beam: true, chargePerShot: 4, targets: Targets.Air);
            }),
            Set(Unit(UnitClass.Air, Role.Airfield), d =>
            {
                d.Id = "lumen"; d.Name = "Lumen"; d.Role = Role.Bomber; d.Regen = regen;
                d.Desc = "Bomber. Drops crystal charges that burst on impact; each drop costs charge.";
                d.Ore = 195; d.Charge = 2550; d.Work = 36; d.Hp = 500;
                d.Radius = F(1.6); d.Height = F(0.9); d.Sight = 30; d.Speed = F(13.5); d.Turn = F(2.2);
                // The only weapon with a charge cost while beam stays false; Arc.Drop at range
                // 2.5, as on the Anvil.
                d.Weapon = W(2.5, 210, 2.2, 0, Arc.Drop, 5, 0.6, 0xD4A0FF, chargePerShot: 25);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                // Regen comes from the initializer and the lambda fills the rest; NeedsDeposit is
                // set just as on the Meridian Extractor.
                d.Id = "siphon"; d.Name = "Siphon"; d.Role = Role.Extractor; d.NeedsDeposit = true;
                d.Desc = "Draws ore up through crystal pylons. Must be placed on an ore deposit.";
                d.Ore = 55; d.Charge = 450; d.Work = 10; d.Hp = 460;
                d.Radius = F(2.2); d.Height = F(2.6); d.Sight = 16;
                d.OreIncome = F(2.5);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "reactor"; d.Name = "Reactor"; d.Role = Role.Generator;
                d.Desc = "Big charge output from one structure, but it detonates violently when destroyed. Don't cluster them.";
                d.Ore = 250; d.Charge = 0; d.Work = 30; d.Hp = 650;
                d.Radius = F(2.8); d.Height = F(3.2); d.Sight = 16;
                // ChargeIncome 40, double a Sun Array's.
                d.ChargeIncome = 40;
                // The only building with BlastDamage and BlastRadius: 450 over radius 9.
                d.BlastDamage = 450; d.BlastRadius = 9;
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "cell"; d.Name = "Cell"; d.Role = Role.Storage;
                d.Desc = "Raises ore and charge storage by 1200.";
                d.Ore = 140; d.Charge = 380; d.Work = 15; d.Hp = 520;
                d.Radius = F(2.0); d.Height = F(3.0); d.Sight = 14;
                // Storage 1200 is repeated in Desc, so both must change together.
                d.Storage = 1200;
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "loom"; d.Name = "Loom"; d.Role = Role.BotLab;
                d.Desc = "Grows striders: cheap, slower units that handle hills well. The cheapest way to start an army.";
                d.Ore = 400; d.Charge = 850; d.Work = 50; d.Hp = 2000;
                d.Radius = F(4.5); d.Height = 4; d.Sight = 22;
                // BuildPower 1.9, slightly above the Walker Yard's 1.8.
                d.BuildPower = F(1.9);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "forge"; d.Name = "Forge"; d.Role = Role.Factory;
                d.Desc = "Grows vehicles: faster and tougher than striders, and pricier. Right-click the ground to set a rally point.";
                d.Ore = 600; d.Charge = 1100; d.Work = 72; d.Hp = 2700;
                d.Radius = F(5.2); d.Height = 5; d.Sight = 22;
                // BuildPower 2.2, above the Foundry's 2.
                d.BuildPower = F(2.2);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "spire"; d.Name = "Spire"; d.Role = Role.Airfield;
                d.Desc = "Grows aircraft. Expensive, but nothing else reaches the whole map so fast.";
                d.Ore = 720; d.Charge = 2300; d.Work = 90; d.Hp = 2000;
                d.Radius = F(5.0); d.Height = 7; d.Sight = 28;
                d.BuildPower = 2;
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "lens"; d.Name = "Lens"; d.Role = Role.Defense;
                d.Desc = "Beam tower. Long reach and instant hits against ground targets, paid for in charge.";
                d.Ore = 160; d.Charge = 1500; d.Work = 34; d.Hp = 1300;
                d.Radius = F(1.8); d.Height = 4; d.Sight = 34;
                // Range 32 at 18 charge per shot; the Bastion in the same Defense role has range
                // 30 and no charge cost.
                d.Weapon = W(32, 110, 1.6, 0, Arc.Low, 0, 0.4, 0xFFF4C0, beam: true, chargePerShot: 18);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "halo"; d.Name = "Halo"; d.Role = Role.AirDefense;
                d.Desc = "Anti-air beam tower. Instant hits on aircraft; can't target the ground.";
                d.Ore = 140; d.Charge = 1300; d.Work = 28; d.Hp = 1000;
                d.Radius = F(1.6); d.Height = F(4.2); d.Sight = 36;
                d.Weapon = W(34, 50, 1.0, 0, Arc.Low, 0, 0.3, 0xC0F0FF, beam: true, chargePerShot: 10, targets: Targets.Air);
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "trellis"; d.Name = "Trellis"; d.Role = Role.Assist;
                d.Desc = "Nano tower. Can't move or be ordered: it helps on its own with anything of yours in reach, building structures, speeding up factories and repairing.";
                d.Ore = 200; d.Charge = 950; d.Work = 24; d.Hp = 600;
                d.Radius = F(1.5); d.Height = 4; d.Sight = 22;
                // Same BuildRange 18 and BuildPower 1 as the Crane, and likewise no
                // BuildsStructures flag.
                d.BuildPower = 1; d.BuildRange = 18;
            }),
            Set(new Def { Kind = Kind.Building, Regen = regen }, d =>
            {
                d.Id = "beacon"; d.Name = "Beacon"; d.Role = Role.Radar;
                d.Desc = "Radar. Shows enemies within its range as blips: you know something's there, not what. Cheap and fragile.";
                d.Ore = 65; d.Charge = 600; d.Work = 12; d.Hp = 280;
                d.Radius = F(1.3); d.Height = 5; d.Sight = 20;
                d.RadarRange = 64;
            }),
        });
    }

    /// <summary>
    /// Runs init on the def and returns that same object, so each list entry is built in one
    /// expression; object-initializer values are set first, and the lambda can overwrite them.
    /// </summary>
    private static Def Set(Def d, Action<Def> init) { init(d); return d; }

    /// <summary>
    /// Called once per faction with that faction's complete list, because the role map, structure
    /// id list and factory menus are all derived from the whole list.
    /// </summary>
    private static void Register(string id, string name, string tagline, string[] traits, List<Def> defs)
    {
        var f = new Faction { Id = id, Name = name, Tagline = tagline, Traits = traits };
        // For example, Meridian lists rigger, drone and kite as Builder, so Roles[Role.Builder]
        // becomes rigger and the later two are skipped.
        foreach (var d in defs)
            if (!f.Roles.ContainsKey(d.Role))     // role defaults to the FIRST definition
                f.Roles[d.Role] = d.Id;
        // The faction is stored before its defs are indexed; FactionList order follows call order.
        Factions[id] = f; FactionList.Add(f);

        // f.Roles[r] throws KeyNotFoundException if the faction has no def for one of the ten
        // structure roles. The result is one array in StructureRoles order, for Lattice: siphon,
        // reactor, cell, loom, forge, spire, lens, halo, trellis, beacon.
        var structureIds = Array.ConvertAll(StructureRoles, r => f.Roles[r]);

        foreach (var d in defs)
        {
            // Index is taken before the Add below, so the Architect gets 0 and, after Meridian's
            // 22 defs, the Prime gets 22.
            d.Faction = id; d.Index = All.Count;
            if (d.Kind == Kind.Building)
            {
                // Class is forced to Structure for every building, whatever its initializer said.
                d.Class = UnitClass.Structure;
                // Role.Defense sits at position 6 and gets F. IndexOf returns -1 for a role
                // outside StructureRoles, and indexing with -1 throws.
                d.Hotkey = StructureKeys[Array.IndexOf(StructureRoles, d.Role)];
                if (d.Factory)  // a factory builds the units authored as built at its role
                {
                    // FindAll keeps list order and searches only this faction's defs, so menu
                    // order and unit hotkeys follow the order in which units were authored.
                    var units = defs.FindAll(u => u.BuiltAt == d.Role);
                    d.BuildOptions = units.ConvertAll(u => u.Id).ToArray();
                    for (int i = 0; i < units.Count; i++)
                    {
                        // FromBuilding is set only on units that a factory building lists.
                        units[i].FromBuilding = true;
                        // Hotkeys follow menu position: Meridian's Factory-built units drone,
                        // rattler, warden and lobber get Z, X, C and V.
                        units[i].Hotkey = UnitKeys[i];
                    }
                }
            }
            // Runs after the factory block, so a building that is both a factory and a structure
            // builder ends with the structure list. Every builder in a faction receives the same
            // array instance, so changing an element through one def changes it for all of them.
            if (d.BuildsStructures) d.BuildOptions = structureIds;
            // ById is assigned rather than added, so a repeated id replaces the earlier entry
            // while All keeps both.
            ById[d.Id] = d; All.Add(d);
        }
    }

    /// <summary>
    /// Shorthand so that literal doubles become Fix values when the table is authored.
    /// </summary>
    private static Fix F(double d) => Fix.F(d);

    /// <summary>
    /// Every numeric argument goes through F. beam, chargePerShot and targets default to false, 0
    /// and Ground, so ground-only projectile weapons can omit them.
    /// </summary>
    private static WeaponDef W(double range, double damage, double reload, double speed, Arc arc,
        double splash, double size, int color, bool beam = false, double chargePerShot = 0,
        Targets targets = Targets.Ground) =>
        new() { Range = F(range), Damage = F(damage), Reload = F(reload), Speed = F(speed), Arc = arc,
                Splash = F(splash), Size = F(size), Color = color, Beam = beam, ChargePerShot = F(chargePerShot), Targets = targets };

    /// <summary>
    /// Starting point for units produced at a building role: BuiltAt is the value Register matches
    /// against a factory's Role when it builds that factory's menu.
    /// </summary>
    private static Def Unit(UnitClass cls, Role builtAt) =>
        new() { Kind = Kind.Unit, Class = cls, BuiltAt = builtAt };
}
