namespace FluxWar.Sim
{
    /// <summary>
    /// What the host chose before the game was created. A map's layout and how much metal
    /// it holds have to travel with the start-info, because every client rebuilds the
    /// world from the same recipe and must agree on it.
    /// </summary>
    public enum MapLayout : byte
    {
        /// <summary>
        /// These byte values go into the start info and into replays, so existing values must never
        /// be renumbered.
        /// </summary>
        Mesas = 0,
        Rift = 1,
        Lakes = 2,
        Highlands = 3,
        Steppe = 4,
    }

    /// <summary>
    /// Sent in the start info like the layout, so every client builds the same amount of ore.
    /// </summary>
    public enum Richness : byte { Sparse = 0, Normal = 1, Rich = 2 }

    public sealed class MapSpec
    {
        public MapLayout Layout = MapLayout.Mesas;
        public Richness Richness = Richness.Normal;

        /// <summary>
        /// Kept in enum order so the list matches the Terrain layout table.
        /// </summary>
        public static readonly MapLayout[] Layouts = { MapLayout.Mesas, MapLayout.Rift, MapLayout.Lakes, MapLayout.Highlands, MapLayout.Steppe };

        public static string Name(MapLayout l) => Terrain.Data(l).Name;
        public static string Blurb(MapLayout l) => Terrain.Data(l).Blurb;
        public string Describe() => $"{Name(Layout)}, {Richness.ToString().ToLowerInvariant()} ore";
    }
}
