/*
 * Simulates a strategy match in fixed steps of 1/30 s. The constructor builds terrain, the
 * navigation grid, fog, per-player economies and one commander per player, and Step advances the
 * world one tick. Each tick, Step applies commands through Apply, which turns them into per-unit
 * orders, then refreshes income and runs orders, factories, assist units and weapons for live
 * complete entities. It then separates overlapping entities, flies projectiles, pins heights to
 * the ground, resolves defeats and purges dead objects. Spend pays only the affordable fraction,
 * so work slows instead of failing, and Damage, Kill and Credit feed stats, wrecks, blast chains
 * and the falling list that ResolveDefeats consumes.
 */
using System;
using System.Collections.Generic;

namespace FluxWar.Sim {
    public sealed class Game {
        /// <summary>
        /// Dt is one tick of this rate, and Time turns the tick count back into seconds with the
        /// same ratio.
        /// </summary>
        public const int TicksPerSecond = 30;
        /// <summary>
        /// Height above the surface that air units ease toward in the height pass at the end of
        /// Step.
        /// </summary>
        public static readonly Fix CruiseAltitude = Fix.I(11);
        public static readonly Fix Dt = Fix.Ratio(1, TicksPerSecond);
        public static readonly Fix Gravity = Fix.I(30);
        /// <summary>
        /// Half-width of the playable square; targets, movement and Separate clamp x and z to
        /// [-Bound, Bound].
        /// </summary>
        public static readonly Fix Bound = Fix.I(116);
        /// <summary>
        /// Charge that Spend keeps back from construction and production; the constructor gives it
        /// only to factions that have a charge-consuming weapon.
        /// </summary>
        public static readonly Fix ChargeReserve = Fix.I(150);

        /// <summary>
        /// Steepest terrain slope allowed for a building that does not need a deposit.
        /// </summary>
        static readonly Fix PlaceSlope = Fix.F(0.7);
        /// <summary>
        /// Clearance beyond a building's radius that ordinary buildings keep from every deposit.
        /// </summary>
        static readonly Fix DepositGap = Fix.F(2.6);
        static readonly Fix FootGap = Fix.F(0.6);
        static readonly Fix FootIn = Fix.F(0.9);
        static readonly Fix Spacing = Fix.F(3.2);
        /// <summary>
        /// Grade-to-speed factor for bots; other ground classes use GradeK, and MoveTo clamps the
        /// result to SlopeLo..SlopeHi.
        /// </summary>
        static readonly Fix WalkerGradeK = Fix.F(0.35);
        static readonly Fix AlignMin = Fix.F(0.3);
        static readonly Fix GradeLook = Fix.F(1.5);
        static readonly Fix GradeK = Fix.F(0.9);
        static readonly Fix SlopeLo = Fix.F(0.3);
        static readonly Fix SlopeHi = Fix.F(1.25);
        /// <summary>
        /// Path waypoints closer than this are treated as passed.
        /// </summary>
        static readonly Fix WaypointReach = Fix.F(1.8);
        /// <summary>
        /// Least path age before a changed goal triggers a new path search.
        /// </summary>
        static readonly Fix RepathMin = Fix.F(0.5);
        /// <summary>
        /// Stuck detection: distance must shrink by more than StuckProgress, or the timer runs
        /// toward StuckTime.
        /// </summary>
        static readonly Fix StuckProgress = Fix.F(0.05);
        static readonly Fix StuckTime = Fix.F(1.5);
        static readonly Fix Arrive = Fix.F(0.8);
        /// <summary>
        /// Moving units close to this fraction of weapon range before they stop and turn to fire.
        /// </summary>
        static readonly Fix EngageFrac = Fix.F(0.9);
        /// <summary>
        /// Build and production progress at or above this counts as finished and is set to exactly
        /// one.
        /// </summary>
        static readonly Fix AlmostDone = Fix.F(0.9999);
        /// <summary>
        /// A Spend result below this marks the builder, factory or assist unit as stalled.
        /// </summary>
        static readonly Fix FullPay = Fix.F(0.999);
        static readonly Fix RepairRate = Fix.One;
        /// <summary>
        /// LineOfSight samples terrain every LosStep units and needs the ray to pass LosClear above
        /// the ground.
        /// </summary>
        static readonly Fix LosStep = Fix.F(1.5);
        static readonly Fix LosClear = Fix.F(0.2);
        static readonly Fix TurretRate = Fix.I(5);
        static readonly Fix AimTolerance = Fix.F(0.35);
        /// <summary>
        /// Seconds between automatic target re-evaluations in RunWeapon.
        /// </summary>
        static readonly Fix RetargetDelay = Fix.F(0.4);
        /// <summary>
        /// Aim jitter of high-arc shots at targets known only by radar; visible targets get 1.5.
        /// </summary>
        static readonly Fix RadarScatter = Fix.I(7);
        /// <summary>
        /// Vertical slack of the projectile hit test: from HitBelow under an entity's base to
        /// HitAbove over its top.
        /// </summary>
        static readonly Fix HitBelow = Fix.F(0.5);
        static readonly Fix HitAbove = Fix.F(0.3);
        /// <summary>
        /// Seconds after which a ballistic shell explodes in flight; homing missiles use
        /// MissileLife.
        /// </summary>
        static readonly Fix ShellLife = Fix.I(10);
        static readonly Fix MissileLife = Fix.I(4);
        /// <summary>
        /// Fraction of the gap between current and desired velocity that a homing projectile closes
        /// each tick.
        /// </summary>
        static readonly Fix MissileTurn = Fix.F(0.25);
        /// <summary>
        /// Scales splash damage and commander-less death blasts.
        /// </summary>
        static readonly Fix SplashFalloff = Fix.F(0.6);

        public readonly Terrain Terrain;
        public readonly NavGrid Nav;
        public readonly Fog Fog;
        public readonly Rng Rng;
        public readonly string[] Factions;
        public readonly int Players;
        public readonly int[] Alliance;    // faction -> alliance id
        public readonly Eco[] Eco;
        public readonly Stats[] Stats;
        /// <summary>
        /// Entity occupying each deposit, indexed like Terrain.Deposits after unreachable groups
        /// are dropped; CanPlace checks it and Kill clears it.
        /// </summary>
        public readonly Entity[] DepositOwner;
        public readonly Entity[] Commanders;
        /// <summary>
        /// Per-player charge that Spend will not use; zero unless the faction has a charge weapon.
        /// </summary>
        public readonly Fix[] Reserve;
        /// <summary>
        /// Set only by ResolveDefeats; defeated players can no longer give or receive gifts.
        /// </summary>
        public readonly bool[] Defeated;

        /// <summary>
        /// Incremented at the start of each Step, before any order runs, so Time during a tick is
        /// already the new time.
        /// </summary>
        public int Tick;
        public Fix Time => Fix.Ratio(Tick, TicksPerSecond);
        /// <summary>
        /// Dead entities stay in the list until the purge at the end of Step, so every loop checks
        /// Dead.
        /// </summary>
        public List<Entity> Entities = new List<Entity>();
        public List<Wreck> Wrecks = new List<Wreck>();
        public List<Projectile> Projectiles = new List<Projectile>();
        /// <summary>
        /// Cleared at the start of each Step, so it holds only the events of the latest tick.
        /// </summary>
        public readonly List<GameEvent> Events = new List<GameEvent>();
        /// <summary>
        /// Alliance id of the winning side once decided; -1 while the match is on.
        /// </summary>
        public int Winner = -1;
        /// <summary>
        /// Teams whose commander died or who resigned, waiting for ResolveDefeats.
        /// </summary>
        readonly List<int> falling = new List<int>();
        /// <summary>
        /// One counter serves entities, wrecks and projectiles, so their ids never collide.
        /// </summary>
        int nextId = 1;
        /// <summary>
        /// Entries are never removed here, so Find has to filter out dead entities.
        /// </summary>
        readonly Dictionary<int, Entity> byId = new Dictionary<int, Entity>();
        readonly Dictionary<int, Wreck> wreckById = new Dictionary<int, Wreck>();

        public Game(string[] factions, ulong seed = 7, MapSpec map = null, int[] alliance = null) {
            Factions = factions;
            Players = factions.Length;
            Alliance = new int[Players];
            // With no alliance table, or past its end, a player forms its own alliance whose id is
            // its index.
            for (int a = 0; a < Players; a++) Alliance[a] = alliance != null && a < alliance.Length ? alliance[a] : a;
            Eco = new Eco[Players];
            for (int p = 0; p < Players; p++) Eco[p] = new Eco();
            Stats = new Stats[Players];
            for (int p = 0; p < Players; p++) Stats[p] = new Stats();
            Commanders = new Entity[Players];
            Reserve = new Fix[Players];
            Defeated = new bool[Players];
            Fog = new Fog(Players, Alliance);
            Rng = new Rng(seed);
            Terrain = new Terrain((uint)seed, map, Players);
            Nav = new NavGrid(Terrain, Bound);
            // Must run before DepositOwner is sized, since it can shrink Terrain.Deposits.
            if (Players > 2) DropUnreachableDeposits();
            DepositOwner = new Entity[Terrain.Deposits.Count];
            // A reserve is granted if any def of the faction has a weapon that costs charge per
            // shot.
            for (int p = 0; p < Players; p++) {
                foreach (var d in Defs.All)
                    if (d.Faction == factions[p] && d.Weapon != null && d.Weapon.ChargePerShot > Fix.Zero)
                        Reserve[p] = ChargeReserve;
            }
            // Each commander faces the map centre: Atan2(-x, -z) points from the base toward the
            // origin under the heading convention in which x uses Sin and z uses Cos.
            for (int p = 0; p < Players; p++) {
                var b = Terrain.Bases[p];
                var c = Spawn(Defs.Factions[factions[p]].Roles[Role.Commander], p, b.X, b.Z);
                c.Heading = Fix.Atan2(-b.X, -b.Z);
                Commanders[p] = c;
            }
            // First fog pass, so visibility is valid before Step, which only refreshes it every
            // sixth tick.
            Fog.Update(Entities, Wrecks);
        }

        public bool Allied(int a, int b) => Alliance[a] == Alliance[b];

        // on a 3+ player map a deposit may sit where it is boxed in or can't be reached from a base.
        // drop such deposit groups up front; 2p maps stay byte-identical
        void DropUnreachableDeposits() {
            // Reachability is judged from player 0's base only.
            var home = Terrain.Bases[0];
            // Index r * Players + p reads the deposit list as groups of Players entries, one per
            // player; one failing member removes its whole group r.
            for (int r = Terrain.Deposits.Count / Players - 1; r >= 0; r--) {
                for (int p = 0; p < Players; p++) {
                    var d = Terrain.Deposits[r * Players + p];
                    bool ok = true;
                    // Eight probes at 45-degree steps (Pi * k / 4), two units out, must all be
                    // walkable.
                    for (int k = 0; k < 8 && ok; k++) {
                        Fix angle = Fix.Pi * k / 4;
                        if (!Nav.Walkable(d.X + Fix.Cos(angle) * 2, d.Z + Fix.Sin(angle) * 2))
                            ok = false;
                    }
                    // A path that exists but stops short (reached false) also fails.
                    if (ok && (Nav.FindPath(home.X, home.Z, d.X, d.Z, out bool reached) == null || !reached))
                        ok = false;
                    if (!ok) {
                        Terrain.RemoveDepositGroup(r);
                        // The group is gone, so the rest of its members are not checked.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for unknown ids and for dead entities still held in byId.
        /// </summary>
        public Entity Find(int id) {
            Entity e;
            return byId.TryGetValue(id, out e) && !e.Dead ? e : null;
        }
        public Wreck FindWreck(int id) {
            Wreck e;
            return wreckById.TryGetValue(id, out e) && !e.Dead ? e : null;
        }

        void Emit(EventType type, FVec3 pos, Entity entity = null) {
            Events.Add(new GameEvent { Type = type, Pos = pos, Entity = entity });
        }

        /// <summary>
        /// Only team &gt;= 0, which addresses that team, and -2, used for match-wide announcements,
        /// produce a message; the team is carried in Size and other negatives are dropped.
        /// </summary>
        void Message(int team, string text) {
            if (team >= 0 || team == -2) Events.Add(new GameEvent { Type = EventType.Message, Text = text, Size = team });
        }

        /// <summary>
        /// Creates an entity at ground height and registers it; a built value below one makes an
        /// unfinished site that starts at 2% hp.
        /// </summary>
        public Entity Spawn(string defId, int team, Fix x, Fix z, Fix? built = null) {
            var d = Defs.Get(defId);
            var e = new Entity(nextId++, d, team, Players);
            e.Pos = new FVec3(x, Terrain.HeightAt(x, z), z);
            e.Cooldown = Rng.Next();                // desynchronise turrets
            if (d.Kind == Kind.Building) {
                // Buildings snap to the nearest quarter turn of the heading toward the centre:
                // Atan2 of 1.2 rad divided by Pi/2 is 0.76, which rounds to 1, giving heading
                // Pi/2.
                var q = Fix.HalfPi;
                e.Heading = q * (Fix.Atan2(-x, -z) / q).RoundToInt();
            }
            e.Built = built ?? Fix.One;
            if (e.Built < Fix.One) e.Hp = d.Hp * Fix.F(0.02);
            if (d.NeedsDeposit) {
                // The same 2.5 tolerance as CanPlace, so the site claims the deposit it was
                // allowed on.
                int di = DepositIndexAt(x, z, Fix.F(2.5));
                if (di >= 0) DepositOwner[di] = e;
            }
            // Marks the footprint as blocked in the nav grid; Kill undoes it with -1.
            if (d.Kind == Kind.Building) Nav.SetStructure(x, z, d.Radius, 1);
            Entities.Add(e);
            byId[e.Id] = e;
            return e;
        }

        /// <summary>
        /// Linear scan that returns the first deposit within tol, or -1.
        /// </summary>
        public int DepositIndexAt(Fix x, Fix z, Fix tol) {
            for (int i = 0; i < Terrain.Deposits.Count; i++) {
                var d = Terrain.Deposits[i];
                if (d.DistTo(x, z) <= tol) return i;
            }
            return -1;
        }

        public bool CanPlace(string defId, Fix x, Fix z) {
            var d = Defs.Get(defId);
            // The whole radius has to lie inside the bounds.
            if (Fix.Abs(x) > Bound - d.Radius || Fix.Abs(z) > Bound - d.Radius) return false;
            // A deposit building needs an unclaimed deposit, or one whose owner died, within 2.5;
            // any other building must keep Radius + DepositGap from every deposit and stand on
            // slope up to PlaceSlope.
            if (d.NeedsDeposit) {
                int di = DepositIndexAt(x, z, Fix.F(2.5));
                if (di < 0) return false;
                var o = DepositOwner[di];
                if (o != null && !o.Dead) return false;
            } else {
                foreach (var dep in Terrain.Deposits)
                    if (dep.DistTo(x, z) < d.Radius + DepositGap) return false;
                if (Terrain.SlopeAt(x, z) > PlaceSlope) return false;
            }
            // the footprint must stand on walkable ground in all 8 directions
            var fr = d.Radius * FootIn;
            for (int k = 0; k < 8; k++) {
                Fix fa = Fix.Pi * k / 4;
                if (!Nav.Walkable(x + Fix.Cos(fa) * fr, z + Fix.Sin(fa) * fr)) return false;
            }
            // Only structures block placement; units standing there are later pushed off by
            // Separate, which never moves structures.
            foreach (var e in Entities)
                if (!e.IsUnit && !e.Dead && e.DistTo(x, z) < e.Def.Radius + d.Radius + FootGap) return false;
            return true;
        }

        // affordability fraction, then spend (Spring pay-as-you-build)
        public Fix Spend(int team, Fix ore, Fix charge) {
            // f is the fraction of the request that can be paid now. Example: 50 ore asked with 20
            // held and no charge asked gives f = 0.4, so 20 ore is spent and callers multiply
            // their progress by 0.4.
            var e = Eco[team];
            Fix f = Fix.One;
            if (ore > Fix.Zero) f = Fix.Min(f, e.Ore / ore);
            // Charge under the reserve does not count, so f can be zero while charge is still in
            // store.
            if (charge > Fix.Zero) f = Fix.Min(f, Fix.Max(Fix.Zero, e.Charge - Reserve[team]) / charge);
            // Keeps f from going negative when stock has dropped below zero.
            f = Fix.Max(Fix.Zero, f);
            e.Ore -= ore * f; e.Charge -= charge * f;
            e.SpentOre += ore * f; Stats[team].OreSpent += ore * f;
            Stats[team].ChargeSpent += charge * f;
            e.SpentCharge += charge * f;
            return f;
        }

        // honours sight; falls back to any enemy the controller has found. prefers low hp
        public Entity NearestEnemy(Entity e, Fix range, bool needSight = false) {
            // Lower score wins. Example: an armed, complete target 10 away at half hp scores 10 -
            // 6 - 4 = 0 and beats an unarmed, full-hp one 5 away.
            Entity best = null; Fix bestScore = Fix.MaxValue;
            foreach (var o in Entities) {
                if (Allied(o.Team, e.Team) || o.Dead || !Targetable(e, o) || !e.Def.Weapon.CanHit(o.Def)) continue;
                // Distance is measured to the target's edge, not its centre.
                Fix d = e.DistTo(o.Pos.X, o.Pos.Z) - o.Def.Radius;
                if (d > range) continue;
                if (needSight && !LineOfSight(Muzzle(e), AimPoint(o))) continue;
                // engage what threatens before what is merely close: score on distance with a small discount
                // for things that can shoot back and for ones already down
                Fix score = d - (o.Def.Weapon != null && o.Complete ? Fix.I(6) : Fix.Zero)
                    - (Fix.One - o.Hp / o.MaxHp) * Fix.I(8);
                // A target not currently seen, which is only reachable through radar by high-arc
                // weapons, is chosen over a seen one only if it scores more than 40 better.
                if (!o.VisibleTo[e.Team]) score += Fix.I(40);
                if (score < bestScore) { bestScore = score; best = o; }
            }
            return best;
        }

        public void Issue(List<Entity> units, Order order, bool queue = false) {
            foreach (var u in units) Issue(u, order, queue);
        }

        public void Issue(Entity u, Order order, bool queue = false) {
            // Without queue the new order replaces everything and the current target is dropped.
            if (!queue) { u.Orders.Clear(); u.Target = null; }
            u.Orders.Add(order);
            // Resets stuck tracking and forces a fresh path for the new order.
            u.StuckT = Fix.Zero; u.LastDist = Fix.MaxValue; u.PathGoal = null;
        }

        // spread units on a grid so a group given one destination does not pile up
        public void IssueFormation(List<Entity> units, OrderType type, Fix x, Fix z, bool queue = false) {
            // Structures in the selection are ignored.
            var us = units.FindAll(u => u.IsUnit);
            int n = us.Count;
            if (n == 0) return;
            // cols is the smallest square side that holds n; rows is as many as needed. Example: n
            // = 5 gives 3 columns and 2 rows, and unit 4 lands at offset (0, +0.5) * Spacing.
            int cols = 1; while (cols * cols < n) cols++;
            int rows = (n + cols - 1) / cols;
            for (int i = 0; i < n; i++) {
                // Offsets are centred on the target point: with 3 columns they are -1, 0 and +1
                // spacings.
                Fix a = Fix.Ratio(2 * (i % cols) - (cols - 1), 2);
                Fix b = Fix.Ratio(2 * (i / cols) - (rows - 1), 2);
                var px = x + a * Spacing; var pz = z + b * Spacing;
                // Any type other than Move is issued as an attack-move.
                Issue(us[i], type == OrderType.Move ? Order.Move(px, pz) : Order.AttackMove(px, pz), queue);
            }
        }

        public void Apply(Command c) {
            var units = new List<Entity>();
            // Only ids that resolve to live entities of the commanding team are acted on.
            foreach (int id in c.Units) {
                var e = Find(id);
                if (e != null && e.Team == c.Team) units.Add(e);
            }
            // units keeps structures for the factory commands; us holds only mobile units.
            var us = units.FindAll(u => u.IsUnit);
            switch (c.Type) {
                case CommandType.Move:
                    IssueFormation(us, OrderType.Move, c.X, c.Z, c.Queue);
                    break;
                case CommandType.AttackMove:
                    // Unarmed units in an attack-move walk to the same point, each group forming
                    // its own grid.
                    IssueFormation(us.FindAll(u => u.Def.Weapon != null), OrderType.AttackMove, c.X, c.Z, c.Queue);
                    IssueFormation(us.FindAll(u => u.Def.Weapon == null), OrderType.Move, c.X, c.Z, c.Queue);
                    break;
                case CommandType.Attack: {
                        var t = Find(c.Target);
                        // Unknown, dead or allied targets drop the command.
                        if (t == null || Allied(t.Team, c.Team)) break;
                        Issue(us.FindAll(u => u.Def.Weapon != null && u.Def.Weapon.CanHit(t.Def)),
                            Order.Attack(t), c.Queue);
                        // Units that cannot hit the target walk to it in formation instead.
                        IssueFormation(us.FindAll(u => u.Def.Weapon == null || !u.Def.Weapon.CanHit(t.Def)),
                            OrderType.Move, t.Pos.X, t.Pos.Z, c.Queue);
                        break;
                    }
                case CommandType.Build: {
                        var builders = us.FindAll(u => u.Def.BuildOptions != null);
                        var site = c.Target != 0 ? Find(c.Target) : null;
                        if (site != null) {
                            // Only the team's own unfinished site can be resumed.
                            if (site.Team == c.Team && !site.Complete) {
                                Issue(builders, Order.Build(site.Def.Id, site.Pos.X, site.Pos.Z, site), c.Queue);
                                // the rest convoy to the site
                                IssueFormation(us.FindAll(u => u.Def.BuildOptions == null), OrderType.Move,
                                    site.Pos.X, site.Pos.Z, c.Queue);
                            }
                        } else if (c.DefId != null && Defs.ById.TryGetValue(c.DefId, out Def d) && d.Kind == Kind.Building) {
                            // A new placement goes only to builders whose options list the def;
                            // whether the spot is valid is checked in RunBuild on arrival.
                            Issue(builders.FindAll(b => Array.IndexOf(b.Def.BuildOptions, c.DefId) >= 0),
                                Order.Build(c.DefId, c.X, c.Z), c.Queue);
                        }
                        break;
                    }
                case CommandType.Reclaim: {
                        var w = FindWreck(c.Target);
                        if (w != null)
                            Issue(us.FindAll(u => u.Def.BuildOptions != null), Order.Reclaim(w), c.Queue);
                        break;
                    }
                case CommandType.Stop:
                    // Applies to every selected entity, not just mobile units.
                    foreach (var u in units) { u.Orders.Clear(); u.Target = null; }
                    break;
                case CommandType.Produce: {
                        // Only complete factories that list the def take production.
                        var fs = units.FindAll(u => u.Def.Factory && u.Complete && c.DefId != null
                            && Array.IndexOf(u.Def.BuildOptions, c.DefId) >= 0);
                        if (fs.Count == 0) break;
                        // Each of Count items goes to the least loaded factory, counting its queue
                        // plus its current item; ties go to the earlier one. Example: loads 2 and
                        // 1 with Count 2 send the first item to the second factory and the second
                        // item to the first.
                        for (int i = 0; i < c.Count; i++) {
                            Entity best = null; int load = int.MaxValue;
                            foreach (var f in fs) {
                                int l = f.Queue.Count + (f.Producing != null ? 1 : 0);
                                if (l < load) { load = l; best = f; }
                            }
                            // best is set, because fs is non-empty and every load is below
                            // int.MaxValue.
                            best.Queue.Add(c.DefId);
                        }
                        break;
                    }
                case CommandType.Dequeue:
                    // Removes a single item: the last queued copy in the first factory holding
                    // one, else that factory's current item if it matches; the break ends the
                    // search after one removal.
                    foreach (var f in units) {
                        if (!f.Def.Factory) continue;
                        int i = f.Queue.LastIndexOf(c.DefId);
                        if (i >= 0) { f.Queue.RemoveAt(i); break; }
                        if (f.Producing != null && f.Producing.DefId == c.DefId) { f.Producing = null; break; }
                    }
                    break;
                case CommandType.SetRally:
                    foreach (var f in units) if (f.Def.Factory) f.Rally = new FVec2(c.X, c.Z);
                    break;
                case CommandType.Give: {
                        // Target carries the recipient player; X and Z carry the ore and charge
                        // amounts.
                        int to = c.Target;
                        // Gifts need two distinct, allied players who are both undefeated.
                        if (to < 0 || to >= Players || to == c.Team || !Allied(to, c.Team)
                            || Defeated[to] || Defeated[c.Team]) break;
                        var e = Eco[c.Team]; var o = Eco[to];
                        // Each amount is capped by the giver's stock and by the recipient's free
                        // storage. Example: asking for 100 ore with 60 held and 30 of room sends
                        // 30.
                        Fix og = Fix.Max(Fix.Zero, Fix.Min(c.X, Fix.Min(e.Ore, o.OreMax - o.Ore)));
                        Fix cg = Fix.Max(Fix.Zero, Fix.Min(c.Z, Fix.Min(e.Charge, o.ChargeMax - o.Charge)));
                        if (og <= Fix.Zero && cg <= Fix.Zero) break;
                        // The Gift event packs the ore sent into Pos.X and the charge sent into
                        // Pos.Z.
                        e.Ore -= og; o.Ore += og;
                        e.Charge -= cg; o.Charge += cg;
                        Events.Add(new GameEvent { Type = EventType.Gift, From = c.Team, Recipient = to,
                            Pos = new FVec3(og, Fix.Zero, cg) });
                        break;
                    }
                case CommandType.Ping:
                    Events.Add(new GameEvent { Type = EventType.Ping, From = c.Team,
                        Pos = new FVec3(c.X, Terrain.HeightAt(c.X, c.Z), c.Z) });
                    break;
                case CommandType.Repeat:
                    // A non-zero Target turns repeat on; zero turns it off.
                    foreach (var f in units) if (f.Def.Factory) f.Repeat = c.Target != 0;
                    break;
                case CommandType.Resign:
                    // The defeat takes effect in ResolveDefeats at the end of this tick, and a
                    // team is queued once.
                    if (c.Team >= 0 && c.Team < Players && !Defeated[c.Team] && !falling.Contains(c.Team))
                        falling.Add(c.Team);
                    break;
                case CommandType.Handover:
                    // the AI takes over this seat
                    if (c.Team >= 0 && c.Team < Players && !Defeated[c.Team]) {
                        // Size holds the seat and Text holds Count - 1 as a string.
                        Events.Add(new GameEvent { Type = EventType.Handover, Size = c.Team,
                            Text = (c.Count - 1).ToString() });
                        Message(-2, string.Format("{0} (player {1}) left; the AI takes over",
                            Defs.Factions[Factions[c.Team]].Name, c.Team + 1));
                    }
                    break;
            }
        }

        public void Step(IList<Command> commands = null) {
            Events.Clear();
            // Commands are applied before the tick advances, so their orders already run this
            // tick.
            if (commands != null)
                foreach (var c in commands) Apply(c);
            Tick++;
            var dt = Dt;
            UpdateEconomy(dt);
            // Fog refreshes every sixth tick, five times per second.
            if (Tick % 6 == 0) Fog.Update(Entities, Wrecks);
            var t = Time;
            // Clears last tick's beams; Regen is a fraction of base hp per second, capped at
            // MaxHp.
            foreach (var e in Entities) {
                e.Beam = null;
                // regeneration resumes 5 s after the last hit
                if (e.Def.Regen > Fix.Zero && e.Complete && t - e.LastHit > Fix.I(5))
                    e.Hp = Fix.Min(e.MaxHp, e.Hp + e.Def.Hp * e.Def.Regen * dt);
            }
            // n is fixed before the loop, so entities spawned during it (factory output, new
            // sites) first act next Step.
            int n = Entities.Count;
            for (int i = 0; i < n; i++) {
                var e = Entities[i];
                // Unfinished sites and entities killed earlier in this loop skip their turn.
                if (e.Dead || !e.Complete) continue;
                if (e.IsUnit) RunOrders(e, dt);
                if (e.Def.Factory) RunFactory(e, dt);
                if (e.Def.Role == Role.Assist) RunAssist(e, dt);
                if (e.Def.Weapon != null) RunWeapon(e, dt);
            }
            // Runs after all movement of the tick, so overlaps created by this tick's steps are
            // resolved at once.
            Separate();
            UpdateProjectiles(dt);
            // Air units close 8% of the gap to cruise height each tick and never dip below the
            // surface; hover units sit on the surface and the rest on the ground.
            var k = Fix.F(0.08);
            foreach (var e in Entities) {
                if (e.Dead) continue;
                var ground = Terrain.HeightAt(e.Pos.X, e.Pos.Z);
                if (e.Def.Air) {
                    var surf = Terrain.SurfaceAt(e.Pos.X, e.Pos.Z);
                    e.Pos.Y = Fix.Max(surf, e.Pos.Y + (surf + CruiseAltitude - e.Pos.Y) * k);
                } else e.Pos.Y = e.Def.Hover ? Terrain.SurfaceAt(e.Pos.X, e.Pos.Z) : ground;
            }
            // Runs before the purge, so entities killed by defeats are removed this same tick.
            ResolveDefeats();
            Entities.RemoveAll(e => e.Dead);
            Wrecks.RemoveAll(w => w.Dead);
            Projectiles.RemoveAll(p => p.Done);
            // smoothed spend rates
            var g = Fix.F(0.08);
            foreach (var e in Eco) {
                // Exponential average with weight 0.08 of this tick's spend as a per-second rate;
                // the per-tick counters are then reset.
                e.OreOut += (e.SpentOre / dt - e.OreOut) * g;
                e.ChargeOut += (e.SpentCharge / dt - e.ChargeOut) * g;
                e.SpentOre = e.SpentCharge = Fix.Zero;
            }
        }

        void UpdateEconomy(Fix dt) {
            // Income and storage are rebuilt from scratch each tick from every live, complete
            // entity of the player.
            for (int p = 0; p < Players; p++) {
                var e = Eco[p];
                Fix oi = Fix.Zero, ci = Fix.Zero, cap = Fix.Zero;
                foreach (var s in Entities) {
                    if (s.Team != p || s.Dead || !s.Complete) continue;
                    oi += s.Def.OreIncome;
                    ci += s.Def.ChargeIncome;
                    cap += s.Def.Storage;
                }
                e.OreIn = oi; e.ChargeIn = ci;
                // Both stores have a floor of 100, whatever the storage built.
                e.OreMax = Fix.Max(cap, Fix.I(100));
                e.ChargeMax = Fix.Max(cap, Fix.I(100));
                var beforeO = e.Ore; var beforeC = e.Charge;
                // Income past storage is lost; the gained stats count only what was actually
                // added.
                e.Ore = Fix.Min(e.OreMax, e.Ore + oi * dt);
                e.Charge = Fix.Min(e.ChargeMax, e.Charge + ci * dt);
                Stats[p].OreGained += Fix.Max(Fix.Zero, e.Ore - beforeO);
                Stats[p].ChargeGained += Fix.Max(Fix.Zero, e.Charge - beforeC);
            }
        }

        // steer `e` toward a point, returns true when within `stop`
        public bool MoveTo(Entity e, Fix tx, Fix tz, Fix stop, Fix dt) {
            tx = Fix.Clamp(tx, -Bound, Bound); tz = Fix.Clamp(tz, -Bound, Bound);
            var dx = tx - e.Pos.X; var dz = tz - e.Pos.Z;
            var dist = Fix.Hypot(dx, dz);
            // Distance is taken in the plane, ignoring height.
            if (dist <= stop) return true;
            var want = Fix.Atan2(dx, dz);
            // The heading turns at most Turn * dt toward the target, and movement uses the new
            // heading.
            var diff = Fix.WrapAngle(want - e.Heading);
            var maxTurn = e.Def.Turn * dt;
            e.Heading = Fix.WrapAngle(e.Heading + Fix.Clamp(diff, -maxTurn, maxTurn));
            var align = Fix.Cos(diff);
            // With more than about 72 degrees still to turn (cos below 0.3) the unit turns in
            // place this tick.
            if (align < AlignMin) return false;
            var sh = Fix.Sin(e.Heading); var ch = Fix.Cos(e.Heading);
            if (e.Def.Air) {
                // Air units ignore terrain and walkability, and the step never overshoots the
                // target.
                var step = Fix.Min(e.Def.Speed * align * dt, dist);
                e.Pos.X += sh * step; e.Pos.Z += ch * step;
                return false;
            }
            var hover = e.Def.Hover;
            // Grade is the rise over GradeLook units ahead along the heading; hover units read the
            // surface instead of the ground.
            var grade = hover
                ? (Terrain.SurfaceAt(e.Pos.X + sh * GradeLook, e.Pos.Z + ch * GradeLook) - Terrain.SurfaceAt(e.Pos.X, e.Pos.Z)) / GradeLook
                : (Terrain.HeightAt(e.Pos.X + sh * GradeLook, e.Pos.Z + ch * GradeLook) - Terrain.HeightAt(e.Pos.X, e.Pos.Z)) / GradeLook;
            // Uphill slows and downhill speeds up: grade 0.5 gives 0.55 for non-bots and 0.825 for
            // bots, while grade -0.5 gives 1.45 for non-bots, clamped to 1.25.
            var slope = Fix.Clamp(Fix.One - grade * (e.Def.Class == UnitClass.Bot ? WalkerGradeK : GradeK), SlopeLo, SlopeHi);
            var spd = Fix.Min(e.Def.Speed * align * slope * dt, dist);
            var nx = e.Pos.X + sh * spd;
            var nz = e.Pos.Z + ch * spd;
            // Takes the full step if it lands walkable, or if the unit already stands on
            // unwalkable ground so it can leave it; otherwise it slides along one axis, else it
            // stays put.
            if (Nav.Walkable(nx, nz, hover) || !Nav.Walkable(e.Pos.X, e.Pos.Z, hover)) {
                e.Pos.X = nx; e.Pos.Z = nz;
            } else if (Nav.Walkable(nx, e.Pos.Z, hover)) {
                e.Pos.X = nx;
            } else if (Nav.Walkable(e.Pos.X, nz, hover)) {
                e.Pos.Z = nz;
            }
            return false;
        }

        // route to a point around structures, then steer along the path. no route falls back to a straight line
        public bool Travel(Entity e, Fix tx, Fix tz, Fix stop, Fix dt) {
            tx = Fix.Clamp(tx, -Bound, Bound); tz = Fix.Clamp(tz, -Bound, Bound);
            if (e.DistTo(tx, tz) <= stop) { e.Path.Clear(); return true; }
            // Air units skip pathing entirely.
            if (e.Def.Air) return MoveTo(e, tx, tz, stop, dt);
            e.PathAge += dt;
            // A goal counts as new once it moves more than 3 units.
            bool newGoal = !e.PathGoal.HasValue || e.PathGoal.Value.DistTo(tx, tz) > Fix.I(3);
            // Repaths at once when no goal was set, after RepathMin seconds on a changed goal, and
            // in any case every 4 seconds.
            if ((newGoal && (!e.PathGoal.HasValue || e.PathAge > RepathMin)) || e.PathAge > Fix.I(4)) {
                e.PathGoal = new FVec2(tx, tz);
                e.PathAge = Fix.Zero;
                // On a clear straight line no path is stored and PathReached stays true, so the
                // final MoveTo runs.
                e.PathReached = true;
                e.Path.Clear();
                if (!Nav.LineClear(e.Pos.X, e.Pos.Z, tx, tz, e.Def.Hover)) {
                    var p = Nav.FindPath(e.Pos.X, e.Pos.Z, tx, tz, out bool reach, e.Def.Hover);
                    if (p != null) {
                        e.Path = p; e.PathReached = reach;
                        // on a reachable goal the final waypoint is dropped; the last leg steers straight to it
                        if (reach && e.Path.Count > 0) e.Path.RemoveAt(e.Path.Count - 1);
                    }
                }
            }
            while (e.Path.Count > 0 && e.DistTo(e.Path[0].X, e.Path[0].Z) < WaypointReach) e.Path.RemoveAt(0);
            // cut the corner where the next waypoint is already clear
            if (e.Path.Count > 1 && Nav.LineClear(e.Pos.X, e.Pos.Z, e.Path[1].X, e.Path[1].Z, e.Def.Hover))
                e.Path.RemoveAt(0);
            // Waypoints within WaypointReach are already dropped; steering to the next one uses
            // stop zero, so arrival is decided only against the real goal below.
            if (e.Path.Count > 0) {
                MoveTo(e, e.Path[0].X, e.Path[0].Z, Fix.Zero, dt);
                return false;
            }
            // an unreachable goal counts as arrived once the path runs out
            if (!e.PathReached) return true;
            return MoveTo(e, tx, tz, stop, dt);
        }

        // true once a unit has failed to close on its goal for long enough. callers check this BEFORE
        // dequeueing the order, or the information is gone
        bool Stuck(Entity e, Fix d, Fix dt) {
            // Only shrinking by more than StuckProgress resets the timer; it reports stuck after
            // StuckTime without that, and only within 10 units of the goal.
            if (d < e.LastDist - StuckProgress) { e.LastDist = d; e.StuckT = Fix.Zero; return false; }
            e.StuckT += dt;
            return e.StuckT > StuckTime && d < Fix.I(10);
        }
        void NextOrder(Entity e) {
            // The caller must ensure an order exists.
            e.Orders.RemoveAt(0);
            e.StuckT = Fix.Zero; e.LastDist = Fix.MaxValue; e.PathGoal = null; e.Path.Clear();
        }

        // executes the head order; may advance or replace it
        void RunOrders(Entity e, Fix dt) {
            if (e.Orders.Count == 0) return;
            var o = e.Orders[0];
            // Zero for unarmed units, which never need it.
            var range = e.Def.Weapon != null ? e.Def.Weapon.Range : Fix.Zero;
            switch (o.Type) {
                case OrderType.Move: {
                        // d0 is taken before Travel moves the unit.
                        var d0 = e.DistTo(o.X, o.Z);
                        if (Travel(e, o.X, o.Z, Arrive, dt) || Stuck(e, d0, dt)) NextOrder(e);
                        break;
                    }
                case OrderType.AttackMove: {
                        // Scans out to the larger of sight and weapon range.
                        var hostile = e.Def.Weapon != null ? NearestEnemy(e, Fix.Max(e.Def.Sight, range)) : null;
                        if (hostile != null) {
                            e.Target = hostile;
                            if (!CanShoot(e, hostile, range * EngageFrac))
                                Travel(e, hostile.Pos.X, hostile.Pos.Z, Fix.Zero, dt);
                            else Face(e, hostile.Pos, dt);
                            // Progress tracking restarts once no enemy is found again.
                            e.LastDist = Fix.MaxValue;
                        } else {
                            var d0 = e.DistTo(o.X, o.Z);
                            if (Travel(e, o.X, o.Z, Arrive, dt) || Stuck(e, d0, dt)) NextOrder(e);
                        }
                        break;
                    }
                case OrderType.Attack: {
                        var t = o.Target;
                        // Ends the order when the target is dead or the unit has no weapon.
                        if (t.Dead || e.Def.Weapon == null) { NextOrder(e); e.Target = null; break; }
                        // lost sight converts to an attack-move on the last seen position, not a
                        // direct pursuit through walls; gives up once it arrives with nothing found
                        if (!Targetable(e, t)) { e.Orders[0] = Order.AttackMove(t.Pos.X, t.Pos.Z); e.Target = null; break; }
                        e.Target = t;
                        if (!CanShoot(e, t, range * EngageFrac))
                            Travel(e, t.Pos.X, t.Pos.Z, Fix.Zero, dt);
                        else Face(e, t.Pos, dt);
                        break;
                    }
                case OrderType.Reclaim: {
                        var w = o.Wreck;
                        if (w.Dead || e.Def.BuildPower <= Fix.Zero) { NextOrder(e); break; }
                        // Reach runs centre to centre and so includes the wreck's radius; the unit
                        // stops half a unit inside it.
                        var reach = e.Def.BuildRange + w.Radius;
                        if (e.DistTo(w.Pos.X, w.Pos.Z) > reach) {
                            Travel(e, w.Pos.X, w.Pos.Z, reach - Fix.Half, dt);
                            break;
                        }
                        var eco = Eco[e.Team];
                        // Draws BuildPower * 8 ore per second, capped by what the wreck holds.
                        var take = Fix.Min(w.Ore, e.Def.BuildPower * 8 * dt);
                        w.Ore -= take;
                        var before = eco.Ore;
                        // Ore over storage is lost, yet it still leaves the wreck.
                        eco.Ore = Fix.Min(eco.OreMax, eco.Ore + take);
                        Stats[e.Team].OreGained += eco.Ore - before;
                        e.Beam = w.Pos;
                        // The wreck counts as empty below 0.01.
                        if (w.Ore <= Fix.F(0.01)) { w.Dead = true; NextOrder(e); }
                        break;
                    }
                case OrderType.Build:
                    RunBuild(e, o, dt);
                    break;
            }
        }

        // turns `e` toward a point at its turn rate
        void Face(Entity e, FVec3 p, Fix dt) {
            // Turns at most Turn * dt; the unit does not move.
            var want = Fix.Atan2(p.X - e.Pos.X, p.Z - e.Pos.Z);
            var diff = Fix.WrapAngle(want - e.Heading);
            var step = e.Def.Turn * dt;
            e.Heading = Fix.WrapAngle(e.Heading + Fix.Clamp(diff, -step, step));
        }

        void RunBuild(Entity e, Order o, Fix dt) {
            var d = Defs.Get(o.DefId);
            // A site that died or was finished by others ends the order.
            if (o.Site != null && (o.Site.Dead || o.Site.Complete)) { NextOrder(e); return; }
            var reach = e.Def.BuildRange + d.Radius;
            // Travel stops one unit inside reach, so the builder is in range on the next tick.
            if (e.DistTo(o.X, o.Z) > reach) { Travel(e, o.X, o.Z, reach - Fix.I(1), dt); return; }
            if (o.Site == null) {
                // re-locate an existing uncomplete site of this type (e.g. after teammate placed it)
                Entity existing = null;
                foreach (var s in Entities)
                    if (!s.Dead && s.Team == e.Team && s.Def.Id == o.DefId && !s.Complete && s.DistTo(o.X, o.Z) < Fix.I(1)) { existing = s; break; }
                // Reusing a matching site avoids a second spawn on the same spot.
                if (existing != null) { o.Site = existing; } else {
                    // Placement is validated only on arrival, so a spot blocked meanwhile cancels
                    // the order and tells the team.
                    if (!CanPlace(o.DefId, o.X, o.Z)) { Message(e.Team, "Can't build " + d.Name + " there"); NextOrder(e); return; }
                    o.Site = Spawn(o.DefId, e.Team, o.X, o.Z, Fix.FromRaw(66));
                }
            }
            Construct(e, o.Site, dt);
        }

        void Construct(Entity builder, Entity site, Fix dt) {
            var d = site.Def;
            // pay is the share of the whole building this tick's power covers, capped at what is
            // left. Example: BuildPower 10, dt 1/30 and Work 100 give pay 1/300, costing 1/300 of
            // the ore and charge; Spend can scale it down.
            var pay = Fix.Min(builder.Def.BuildPower * dt / d.Work, Fix.One - site.Built);
            var paid = Spend(builder.Team, d.Ore * pay, d.Charge * pay);
            site.Built = Fix.Min(Fix.One, site.Built + pay * paid);
            // Hp rises in step with progress and is capped at the def's hp.
            site.Hp = Fix.Min(d.Hp, site.Hp + d.Hp * pay * paid);
            builder.Beam = site.Pos;
            // Stalled shows that Spend could not fully pay this tick.
            builder.Stalled = paid < FullPay;
            if (site.Built >= AlmostDone) {
                site.Built = Fix.One;
                Message(site.Team, d.Name + " complete");
                Stats[site.Team].StructuresBuilt++;
                Emit(EventType.Built, site.Pos, site);
            }
        }

        // an assist unit does the best single job on offer for its team: finish a site, go help a
        // factory that is building, or mend something. priority: completion beats speed
        void RunAssist(Entity e, Fix dt) {
            var reach = e.Def.BuildRange;
            Entity site = null, fab = null, repair = null;
            // Sites and factories pick the nearest; repairs pick the lowest hp fraction below one.
            Fix siteD = Fix.MaxValue, fabD = Fix.MaxValue, repairFrac = Fix.One;
            foreach (var o in Entities) {
                if (o == e || o.Dead || !Allied(o.Team, e.Team)) continue;
                Fix d = e.DistTo(o.Pos.X, o.Pos.Z) - o.Def.Radius;
                if (d > reach) continue;
                // Only the team's own unfinished structures count as sites; allied sites are never
                // built.
                if (o.Team == e.Team && !o.Complete && !o.IsUnit) { // own sites
                    if (d < siteD) { siteD = d; site = o; }
                } else {
                    // Helps only the team's own complete factories that have an item in progress.
                    if (o.Team == e.Team && o.Complete && o.Def.Factory && o.Producing != null && d < fabD) { fabD = d; fab = o; }
                    // Repair covers any allied complete entity below full hp, including other
                    // teams' ones.
                    if (o.Complete && o.Hp < o.MaxHp) { Fix f = o.Hp / o.MaxHp; if (f < repairFrac) { repairFrac = f; repair = o; } }
                }
            }
            e.Stalled = false;
            // An unfinished site beats a busy factory, which beats a repair.
            var best = site ?? fab ?? repair;
            if (best != null) {
                var want = Fix.WrapAngle(Fix.Atan2(best.Pos.X - e.Pos.X, best.Pos.Z - e.Pos.Z) - e.Heading);
                // Only the turret turns; the assist unit's heading and position stay unchanged.
                e.TurretYaw = Fix.WrapAngle(e.TurretYaw + Fix.Clamp(Fix.WrapAngle(want - e.TurretYaw), -TurretRate * dt, TurretRate * dt));
            }
            if (site != null) { Construct(e, site, dt); return; }
            if (fab != null) {
                var pr = fab.Producing;
                var pd = Defs.Get(pr.DefId);
                // Adds this unit's build power to the factory's current item, paid the same way as
                // RunFactory pays.
                var pay = Fix.Min(e.Def.BuildPower * dt / pd.Work, Fix.One - pr.Progress);
                var paid = Spend(e.Team, pd.Ore * pay, pd.Charge * pay);
                pr.Progress += pay * paid;
                e.Stalled = paid < FullPay;
                e.Beam = fab.Pos;
                return;
            }
            if (repair != null) {
                // Repair costs nothing: hp rises by BuildPower * RepairRate / Work of base hp per
                // second, without Spend.
                repair.Hp = Fix.Min(repair.MaxHp, repair.Hp + repair.Def.Hp * e.Def.BuildPower * RepairRate * dt / repair.Def.Work);
                e.Beam = repair.Pos;
            }
        }

        void RunFactory(Entity e, Fix dt) {
            // The next queued def starts as soon as the slot is free and pays in this same tick.
            if (e.Producing == null && e.Queue.Count > 0) {
                e.Producing = new Production { DefId = e.Queue[0] };
                e.Queue.RemoveAt(0);
            }
            var pr = e.Producing;
            if (pr == null) return;
            var d = Defs.Get(pr.DefId);
            var pay = Fix.Min(e.Def.BuildPower * dt / d.Work, Fix.One - pr.Progress);
            var paid = Spend(e.Team, d.Ore * pay, d.Charge * pay);
            pr.Progress += pay * paid;
            e.Stalled = paid < FullPay;
            var sh = Fix.Sin(e.Heading); var ch = Fix.Cos(e.Heading);
            // The beam marks a point 2 units in front of the factory and one unit up.
            e.Beam = new FVec3(e.Pos.X + sh * 2, e.Pos.Y + Fix.One, e.Pos.Z + ch * 2);
            if (pr.Progress >= AlmostDone) {
                var off = e.Def.Radius + Fix.F(1.5);
                // The unit spawns just past the factory's front edge, facing the same way.
                var u = Spawn(pr.DefId, e.Team, e.Pos.X + sh * off, e.Pos.Z + ch * off);
                u.Heading = e.Heading;
                Emit(EventType.Produced, u.Pos, u);
                Stats[e.Team].UnitsMade++;
                // Repeat puts the finished def back at the end of the queue.
                if (e.Repeat) e.Queue.Add(pr.DefId);
                var ro = e.Def.Radius + Fix.I(9);
                // Without a rally point units gather 9 units past the front edge, spread by up to
                // 2.5 on each axis.
                var rally = e.Rally ?? new FVec2(e.Pos.X + sh * ro, e.Pos.Z + ch * ro);
                var jx = Rng.Range(-Fix.F(2.5), Fix.F(2.5));
                var jz = Rng.Range(-Fix.F(2.5), Fix.F(2.5));
                // Added directly, not through Issue, so queued orders are not cleared.
                u.Orders.Add(Order.Move(rally.X + jx, rally.Z + jz));
                e.Producing = null;
            }
        }

        /// <summary>
        /// Shots leave at three quarters of the shooter's height and aim at half the target's
        /// height.
        /// </summary>
        FVec3 Muzzle(Entity e) => new FVec3(e.Pos.X, e.Pos.Y + e.Def.Height * Fix.F(0.75), e.Pos.Z);
        FVec3 AimPoint(Entity t) => new FVec3(t.Pos.X, t.Pos.Y + t.Def.Height * Fix.Half, t.Pos.Z);

        public bool LineOfSight(FVec3 a, FVec3 b) {
            var dist = Fix.Hypot(b.X - a.X, b.Z - a.Z);
            // Only interior points are sampled. Example: distance 6 gives n = 5 and samples at 1/5
            // to 4/5 of the way.
            int n = (dist / LosStep).FloorToInt() + 1;
            for (int i = 1; i < n; i++) {
                var f = Fix.Ratio(i, n);
                var x = a.X + (b.X - a.X) * f; var z = a.Z + (b.Z - a.Z) * f;
                // Blocked where the ground comes within LosClear of the straight ray's height at
                // that sample.
                if (Terrain.HeightAt(x, z) > a.Y + (b.Y - a.Y) * f - LosClear) return false;
            }
            return true;
        }

        public bool CanShoot(Entity e, Entity t, Fix range) {
            if (e.DistTo(t.Pos.X, t.Pos.Z) - t.Def.Radius > range) return false;
            // Only beam weapons need line of sight; projectiles need range alone.
            return e.Def.Weapon == null || !e.Def.Weapon.Beam || LineOfSight(Muzzle(e), AimPoint(t));
        }

        // lob velocity hitting (dx,dy,dz) from origin at the given speed.
        // returns null if the target is out of range
        public static FVec3? SolveBallistic(Fix dx, Fix dy, Fix dz, Fix v, bool high) {
            var h = Fix.Hypot(dx, dz);
            // With the target almost straight below or above, the shot is fired straight down at
            // full speed.
            if (h < Fix.F(0.01)) return new FVec3(Fix.Zero, -v, Fix.Zero);
            var v2 = v * v;
            // Angle from tan = (v^2 ± sqrt(v^4 - g(g h^2 + 2 dy v^2))) / (g h); a negative
            // discriminant means the speed cannot reach that far.
            var disc = v2 * v2 - Gravity * (Gravity * h * h + dy * v2 * Fix.I(2));
            if (disc < Fix.Zero) return null;
            var root = Fix.Sqrt(disc);
            // high takes the steeper root. Example: v 10, h 3, dy 0 give a discriminant of 1900
            // and angles of about 0.56 rad (low) and 1.01 rad (high).
            var angle = Fix.Atan2(high ? v2 + root : v2 - root, Gravity * h);
            var cos = Fix.Cos(angle);
            return new FVec3(dx / h * v * cos, v * Fix.Sin(angle), dz / h * v * cos);
        }

        void RunWeapon(Entity e, Fix dt) {
            var w = e.Def.Weapon;
            // Both timers run down every tick, with or without a target.
            e.Cooldown -= dt;
            e.Retarget -= dt;
            // an attack order's target takes precedence over automatic targeting
            var ao = e.Orders.Count > 0 ? e.Orders[0] : null;
            var commanded = ao != null && ao.Type == OrderType.Attack ? ao.Target : null;
            if (commanded != null && !commanded.Dead && Targetable(e, commanded) && w.CanHit(commanded.Def)) {
                e.Target = commanded;
            } else if (e.Target == null || e.Target.Dead || !InRange(e, e.Target) || e.Retarget <= Fix.Zero) {
                // An automatic target is picked again when it is missing, dead or out of reach, or
                // every RetargetDelay; beam weapons also require line of sight.
                e.Target = NearestEnemy(e, w.Range, w.Beam);
                e.Retarget = RetargetDelay;
            }
            var t = e.Target;
            Fix want = Fix.Zero;
            // want is relative to the body heading, so with no target the turret swings back to
            // face forward.
            if (t != null && !t.Dead) want = Fix.WrapAngle(Fix.Atan2(t.Pos.X - e.Pos.X, t.Pos.Z - e.Pos.Z) - e.Heading);
            var diff = Fix.WrapAngle(want - e.TurretYaw);
            var max = TurretRate * dt;
            e.TurretYaw = Fix.WrapAngle(e.TurretYaw + Fix.Clamp(diff, -max, max));
            if (t == null || t.Dead || !InRange(e, t) || e.Cooldown > Fix.Zero) return;
            // The aim check uses the error before this tick's turn.
            if (Fix.Abs(diff) > AimTolerance) return;
            var p = Muzzle(e);
            if (w.ChargePerShot > Fix.Zero) {
                var eco = Eco[e.Team];
                // Shot charge is taken straight from the pool and ignores Reserve, which only
                // limits Spend.
                e.NoCharge = eco.Charge < w.ChargePerShot;
                if (e.NoCharge) return;
                eco.Charge -= w.ChargePerShot; eco.SpentCharge += w.ChargePerShot;
            }
            if (w.Beam) {
                e.Cooldown = w.Reload;
                // Beams hit at once; no projectile is created.
                Events.Add(new GameEvent { Type = EventType.Beam, Pos = p, To = AimPoint(t), Entity = e });
                Damage(t, w.Damage * e.DamageMul, e);
                return;
            }
            if (w.Arc == Arc.Homing || w.Arc == Arc.Drop) {
                e.Cooldown = w.Reload;
                FVec3 v;
                if (w.Arc == Arc.Drop) {
                    // Drops leave half a unit below the shooter at 3 units per second downward and
                    // then fall under gravity in UpdateProjectiles.
                    p = new FVec3(e.Pos.X, e.Pos.Y - Fix.Half, e.Pos.Z);
                    v = new FVec3(Fix.Zero, Fix.I(-3), Fix.Zero);
                } else {
                    // Homing missiles launch straight at the aim point and steer in flight.
                    var dir = (AimPoint(t) - p).Normalized();
                    v = dir * w.Speed;
                }
                Projectiles.Add(new Projectile {
                    Id = nextId++, Pos = p, Vel = v, Team = e.Team, Damage = w.Damage * e.DamageMul,
                    Splash = w.Splash, Size = w.Size, Color = w.Color, Trail = w.Arc == Arc.Homing,
                    Arc = w.Arc, Homing = w.Arc == Arc.Homing ? t : null, Owner = e,
                });
                Events.Add(new GameEvent { Type = EventType.Fire, Pos = p, Dir = v.Normalized(), Entity = e });
                return;
            }
            // aim at target centre; high arc aims lower so the lob descends onto the top
            var ty = t.Pos.Y + t.Def.Height * (w.Arc == Arc.High ? Fix.F(0.1) : Fix.Half);
            // radar-only contacts scatter wider
            var jitter = w.Arc == Arc.High ? (t.VisibleTo[e.Team] ? Fix.F(1.5) : RadarScatter) : Fix.F(0.3);
            // Spread grows with jitter, so radar contacts draw the widest scatter.
            var tx = t.Pos.X + (Rng.Next() - Fix.Half) * jitter;
            var tz = t.Pos.Z + (Rng.Next() - Fix.Half) * jitter;
            var delta = new FVec3(tx - p.X, ty - p.Y, tz - p.Z);
            var vel = SolveBallistic(delta.X, delta.Y, delta.Z, w.Speed, w.Arc == Arc.High);
            // Out of ballistic reach nothing is fired and the cooldown is not spent, so it tries
            // again next tick.
            if (vel == null) return;
            e.Cooldown = w.Reload;
            Projectiles.Add(new Projectile {
                Id = nextId++, Pos = p, Vel = vel.Value,
                Team = e.Team, Damage = w.Damage * e.DamageMul, Splash = w.Splash, Size = w.Size,
                Color = w.Color, Trail = w.Arc == Arc.High, Arc = w.Arc, Owner = e,
            });
            Events.Add(new GameEvent { Type = EventType.Fire, Pos = p, Dir = vel.Value.Normalized(), Entity = e });
        }

        bool InRange(Entity e, Entity t) {
            return Targetable(e, t) && e.Def.Weapon.CanHit(t.Def) && CanShoot(e, t, e.Def.Weapon.Range);
        }
        bool Targetable(Entity e, Entity t) {
            // High-arc weapons may also pick targets only on radar.
            return t.VisibleTo[e.Team]
                || (e.Def.Weapon != null && e.Def.Weapon.Arc == Arc.High && t.OnRadar[e.Team]);
        }

        // pairwise overlap: units push each other apart and off structures. equal shares - cheap and stable
        void Separate() {
            var n = Entities.Count;
            // positions before the pass: a unit pushed from walkable onto unwalkable ground is set back
            var pre = new FVec2[n];
            for (int i = 0; i < n; i++) pre[i] = new FVec2(Entities[i].Pos.X, Entities[i].Pos.Z);
            for (int i = 0; i < n; i++) {
                var a = Entities[i];
                if (a.Dead) continue;
                for (int j = i + 1; j < n; j++) {
                    var b = Entities[j];
                    // Only unit-unit and unit-structure pairs on the same layer (air with air,
                    // ground with ground) are resolved.
                    if (b.Dead || (!a.IsUnit && !b.IsUnit) || a.Def.Air != b.Def.Air) continue;
                    var dx = b.Pos.X - a.Pos.X; var dz = b.Pos.Z - a.Pos.Z;
                    var min = a.Def.Radius + b.Def.Radius;
                    var d2 = dx * dx + dz * dz;
                    if (d2 >= min * min) continue;
                    var d = Fix.Sqrt(d2);
                    // Coincident centres are pushed apart along +x.
                    var nx = d.Raw > 0 ? dx / d : Fix.One;
                    var nz = d.Raw > 0 ? dz / d : Fix.Zero;
                    if (d.Raw == 0) d = Fix.F(0.01);
                    var push = min - d;
                    // Structures never move: a unit paired with one takes the whole push, and two
                    // units split it equally.
                    var fa = !a.IsUnit ? Fix.Zero : !b.IsUnit ? Fix.One : Fix.Half;
                    var fb = Fix.One - fa;
                    a.Pos.X -= nx * push * fa; a.Pos.Z -= nz * push * fa;
                    b.Pos.X += nx * push * fb; b.Pos.Z += nz * push * fb;
                }
            }
            // Units are clamped to the map, then a ground unit shoved off walkable ground is put
            // back.
            for (int i = 0; i < n; i++) {
                var e = Entities[i];
                if (!e.IsUnit) continue;
                e.Pos.X = Fix.Clamp(e.Pos.X, -Bound, Bound);
                e.Pos.Z = Fix.Clamp(e.Pos.Z, -Bound, Bound);
                if (!e.Def.Air && !Nav.Walkable(e.Pos.X, e.Pos.Z, e.Def.Hover) && Nav.Walkable(pre[i].X, pre[i].Z, e.Def.Hover)) {
                    e.Pos.X = pre[i].X; e.Pos.Z = pre[i].Z;
                }
            }
        }

        void UpdateProjectiles(Fix dt) {
            foreach (var p in Projectiles) {
                if (p.Done) continue;
                if (p.Arc == Arc.Homing) {
                    if (p.Homing != null && !p.Homing.Dead) {
                        // Steering keeps speed: velocity is blended toward the target, then
                        // renormalised to the old length.
                        var sp = p.Vel.Length;
                        var want = (AimPoint(p.Homing) - p.Pos).Normalized() * sp;
                        p.Vel = p.Vel + (want - p.Vel) * MissileTurn;
                        p.Vel = p.Vel.Normalized() * sp;
                    }
                    // A missile bursts with no direct hit after MissileLife seconds.
                    if (p.Life > MissileLife) { Explode(p, null); continue; }
                } else p.Vel.Y -= Gravity * dt;
                // Other arcs have had gravity added to Vel just above.
                p.Pos = p.Pos + p.Vel * dt;
                p.Life += dt;
                Entity hit = null;
                foreach (var e in Entities) {
                    // The first live, non-allied entity whose cylinder contains the projectile is
                    // hit; list order decides among overlaps.
                    if (Allied(e.Team, p.Team) || e.Dead) continue;
                    var ddx = e.Pos.X - p.Pos.X; var ddz = e.Pos.Z - p.Pos.Z;
                    var r = e.Def.Radius + p.Size;
                    if (ddx * ddx + ddz * ddz > r * r) continue;
                    if (p.Pos.Y < e.Pos.Y - HitBelow || p.Pos.Y > e.Pos.Y + e.Def.Height + HitAbove) continue;
                    hit = e; break;
                }
                var ground = Terrain.SurfaceAt(p.Pos.X, p.Pos.Z);
                // Also explodes at the surface, after ShellLife seconds or beyond 130 units on
                // either axis.
                if (hit != null || p.Pos.Y <= ground || p.Life > ShellLife
                    || Fix.Abs(p.Pos.X) > Fix.I(130) || Fix.Abs(p.Pos.Z) > Fix.I(130))
                    Explode(p, hit);
            }
        }

        void Explode(Projectile p, Entity hit) {
            p.Done = true;
            if (hit != null) Damage(hit, p.Damage, p.Owner);
            if (p.Splash > Fix.Zero) {
                foreach (var e in Entities) {
                    // The direct target is skipped, so it is not damaged twice.
                    if (e == hit || Allied(e.Team, p.Team) || e.Dead) continue;
                    var dd = e.Pos.DistTo(p.Pos) - e.Def.Radius;
                    if (dd >= p.Splash) continue;
                    // Splash deals 60% at the centre, falling linearly to zero at Splash. Example:
                    // damage 100, Splash 4 and an edge 2 away give 100 * 0.6 * 0.5 = 30.
                    Damage(e, p.Damage * SplashFalloff * (Fix.One - Fix.Max(Fix.Zero, dd) / p.Splash), p.Owner);
                }
            }
            // Impact size is at least 0.8.
            var rad = Fix.Max(Fix.F(0.8), Fix.Max(p.Splash * SplashFalloff, p.Size * 3));
            Events.Add(new GameEvent { Type = EventType.Impact, Pos = p.Pos, Size = rad, HitUnit = hit != null });
        }

        public void Damage(Entity e, Fix amount, Entity source = null) {
            if (e.Dead) return;
            // Stats credit only non-allied sources, counting at most the hp the victim had left.
            var credits = source != null && !Allied(source.Team, e.Team);
            if (credits) Stats[source.Team].DamageDealt += Fix.Min(amount, Fix.Max(Fix.Zero, e.Hp));
            e.Hp -= amount;
            // Refreshes LastHit, which delays regeneration by 5 s.
            e.LastHit = Time;
            Emit(EventType.Attacked, e.Pos, e);
            if (e.Hp <= Fix.Zero) {
                Kill(e);
                // Only complete victims count as destroyed.
                if (credits && e.Complete) Stats[source.Team].Destroyed++;
                // Credit checks again that the killer lives and is not allied.
                if (source != null) Credit(source, e);
            }
        }

        /// <summary>
        /// Value used for experience: ore plus a tenth of charge.
        /// </summary>
        public static Fix Worth(Def d) => d.Ore + d.Charge / 10;

        void Credit(Entity killer, Entity victim) {
            if (killer.Dead || Allied(killer.Team, victim.Team)) return;
            killer.Kills++;
            // Xp scales with how far the victim was built.
            killer.Xp += Worth(victim.Def) * victim.Built;
            var w = Worth(killer.Def);
            // Rank thresholds are multiples of the killer's own worth, and one kill can pass
            // several ranks.
            while (killer.Rank < Entity.RankAt.Length - 1 && killer.Xp >= w * Entity.RankAt[killer.Rank + 1]) {
                var oldMaxHp = killer.MaxHp;
                killer.Rank++;
                // MaxHp depends on Rank, so the rise in maximum is added to current hp.
                killer.Hp += killer.MaxHp - oldMaxHp;
                Emit(EventType.Promoted, killer.Pos, killer);
                Message(killer.Team, killer.Def.Name + " promoted to " + Entity.RankNames[killer.Rank]);
            }
        }

        void Kill(Entity e) {
            e.Dead = true;
            if (e.Complete) {
                if (e.IsUnit) Stats[e.Team].UnitsLost++;
                else Stats[e.Team].StructuresLost++;
            }
            Emit(EventType.Death, e.Pos, e);
            // Commanders always leave 600 ore; others leave 60% of their ore cost scaled by
            // progress, and below 10 no wreck is made.
            var salvage = e.Def.Commander ? Fix.I(600) : e.Def.Ore * Fix.F(0.6) * e.Built;
            if (salvage >= Fix.I(10)) {
                var pos = new FVec3(e.Pos.X, Terrain.SurfaceAt(e.Pos.X, e.Pos.Z), e.Pos.Z);
                var w = new Wreck(nextId++, Players) {
                    Pos = pos, Ore = salvage, MaxOre = salvage, Radius = e.Def.Radius, Heading = e.Heading,
                };
                Wrecks.Add(w);
                wreckById[w.Id] = w;
            }
            // Frees any deposit the entity held.
            for (int i = 0; i < DepositOwner.Length; i++) if (DepositOwner[i] == e) DepositOwner[i] = null;
            if (e.Def.Kind == Kind.Building) Nav.SetStructure(e.Pos.X, e.Pos.Z, e.Def.Radius, -1);
            // death explosion
            if (e.Def.BlastDamage > Fix.Zero && e.Complete) {
                // commanders deal their blast without a blast event
                if (!e.Def.Commander)
                    Events.Add(new GameEvent { Type = EventType.Blast, Pos = e.Pos, Size = e.Def.BlastRadius, Entity = e });
                // Blast damage can kill others, whose own Kill may chain further blasts.
                foreach (var o in Entities.ToArray()) {
                    if (o == e || o.Dead) continue;
                    var d = o.Pos.DistTo(e.Pos) - o.Def.Radius;
                    if (d >= e.Def.BlastRadius) continue;
                    // Commander blasts deal full damage over the whole radius; others fall to 40%
                    // at the edge. Example: radius 10 and an edge 5 away give 1 - 0.5 * 0.6 = 0.7.
                    var f = e.Def.Commander ? Fix.One : Fix.One - Fix.Max(Fix.Zero, d) / e.Def.BlastRadius * SplashFalloff;
                    // No source is passed, so blast kills credit nobody; allies and own units are
                    // hit too.
                    Damage(o, e.Def.BlastDamage * f);
                }
            }
            // Losing a commander queues the team's defeat unless it is already defeated or queued.
            if (e.Def.Commander && !Defeated[e.Team] && !falling.Contains(e.Team)) falling.Add(e.Team);
        }

        // defeat is per alliance: an ally's commander falling does not remove its team-mates. the game
        // ends with one alliance standing
        void ResolveDefeats() {
            // Loops because killing a fallen team's entities can set off blasts that fell further
            // commanders.
            while (falling.Count > 0 && Winner < 0) {
                var fallen = falling.ToArray();
                falling.Clear();
                foreach (var t in fallen) Defeated[t] = true;
                int last = -1, aliveAlliances = 0;
                for (int t = 0; t < Players; t++) {
                    if (Defeated[t]) continue;
                    bool fresh = true;
                    // An alliance is counted once, at its lowest surviving member.
                    for (int k = 0; k < t; k++) if (!Defeated[k] && Alliance[k] == Alliance[t]) fresh = false;
                    if (fresh) { aliveAlliances++; last = Alliance[t]; }
                }
                // With none left, the alliance of the last fallen team is named winner; the loop
                // stops before messages and cleanup.
                if (aliveAlliances <= 1) { Winner = aliveAlliances == 1 ? last : Alliance[fallen[fallen.Length - 1]]; break; }
                foreach (var t in fallen)
                    Message(-2, string.Format("{0} (player {1}) has been defeated",
                        Defs.Factions[Factions[t]].Name, t + 1));
                // Every remaining entity of a fallen team is destroyed, which may queue more
                // falls.
                foreach (var e in Entities.ToArray())
                    if (!e.Dead && Array.IndexOf(fallen, e.Team) >= 0) Kill(e);
            }
            // After a win, teams still queued are only marked defeated, with no messages or
            // cleanup.
            foreach (var d in falling) Defeated[d] = true;
            falling.Clear();
        }

        // FNV-1a over the game state
        public ulong Checksum() {
            // Covers tick, Rng state, stocks, per-entity state, wreck ore and projectile positions
            // in list order; fields not mixed here do not affect the hash.
            ulong h = 14695981039346656037UL;
            void Mix(long v) {
                // Each value is fed as eight bytes, lowest byte first.
                for (int i = 0; i < 8; i++) { h ^= (byte)(v >> (i * 8)); h *= 1099511628211UL; }
            }
            Mix(Tick); Mix((long)Rng.State);
            foreach (var e in Eco) { Mix(e.Ore.Raw); Mix(e.Charge.Raw); }
            foreach (var e in Entities) {
                Mix(e.Id); Mix(e.Def.Index); Mix(e.Team); Mix(e.Pos.X.Raw); Mix(e.Pos.Z.Raw);
                Mix(e.Heading.Raw); Mix(e.Hp.Raw); Mix(e.Built.Raw); Mix(e.Orders.Count); Mix(e.Cooldown.Raw);
                Mix(e.Xp.Raw);
            }
            foreach (var w in Wrecks) { Mix(w.Id); Mix(w.Ore.Raw); }
            foreach (var p in Projectiles) { Mix(p.Pos.X.Raw); Mix(p.Pos.Y.Raw); Mix(p.Pos.Z.Raw); }
            return h;
        }
    }
}
