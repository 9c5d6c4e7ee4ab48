namespace FluxWar.Sim;

/// <summary>What the opponent AI reads per difficulty. Pure data — deterministic, so a multiplayer client and the host agree.</summary>
public sealed class AILevel
{
    public int ThinkTicks;          // re-plan cadence
    public bool Micro;              // focus fire
    public bool Raids;              // send the light swarm at their economy
    public bool Adapt;              // counter what the player builds
    /// <summary>
    /// A lower ratio charges sooner. Easy's 0.8 charges even while weaker than the known defense,
    /// and Hard's 1.25 is below the middle tier's 1.5.
    /// </summary>
    public Fix AttackRatio;         // attack power vs known defense, needed before charging
    public int MaxBuilders;
    public Fix Leash;               // how far from base the army will wander (× TowerRange)
    public int ArmyCap;
    /// <summary>
    /// At 15t = 0.5s, 360 ticks is 12s and 150 ticks is 5s.
    /// </summary>
    public int FirstAttack;         // first probe by this tick

    /// <summary>
    /// Every difficulty other than Easy and Hard gets the middle tuning. Each call builds a new
    /// instance, so a caller that edits its copy leaves other callers unaffected.
    /// </summary>
    public static AILevel For(Difficulty d) => d switch
    {
        // Slow + passive: a long think interval, few builders and a small cap.
        Difficulty.Easy => new()
        {
            ThinkTicks = 54, Micro = false, Raids = false, Adapt = false,
            AttackRatio = Fix.F(0.8), MaxBuilders = 2, Leash = Fix.F(0.6), ArmyCap = 12, FirstAttack = 360,
        },
        // Fast + relentless: re-plans every 15t (0.5s), attacks at only a 1.25 ratio, more builders, big army cap.
        Difficulty.Hard => new()
        {
            ThinkTicks = 15, Micro = true, Raids = true, Adapt = true,
            AttackRatio = Fix.F(1.25), MaxBuilders = 6, Leash = Fix.F(1.1), ArmyCap = 80, FirstAttack = 150,
        },
        _ => new()
        {
            ThinkTicks = 36, Micro = true, Raids = false, Adapt = true,
            AttackRatio = Fix.F(1.5), MaxBuilders = 4, Leash = Fix.F(0.85), ArmyCap = 30, FirstAttack = 300,
        },
    };
}
