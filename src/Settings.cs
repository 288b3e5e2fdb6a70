/*
 * Declares the tuning values for the nunchuck, scythe and katana as BepInEx config entries, and
 * Bind attaches each one to a section and key of the given config file with a default, a
 * player-facing description and, for every numeric entry, an allowed range. Bind must run once
 * before any field is read, because until then every field is null. The fields hold the entries
 * themselves rather than copies of their values, so code that reads Value later gets whatever the
 * config holds at that moment.
 */
using BepInEx.Configuration;

namespace EltaLia
{
    /// <summary>
    /// Static holder, so there is one set of entries for the whole plugin, shared by every copy of
    /// each weapon.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Price entries are multipliers rather than prices: the nunchuck and scythe scale the
        /// vanilla baseball bat's price.
        /// </summary>
        internal static ConfigEntry<float> NunchuckPriceMultiplier;
        /// <summary>
        /// Bound under the key SpeedForMinDamage, not the field's name. Several fields here use
        /// keys that differ from their names (HitReach, KnockbackPerSpeed, ChainPullOnHand,
        /// MinPullSpeed, BalancePoint, WaveTravelSpeed, WaveWidthPerRiftMetre), so match the config
        /// file to the code by key.
        /// </summary>
        internal static ConfigEntry<float> NunchuckSpeedLow;
        internal static ConfigEntry<float> NunchuckSpeedHigh;
        internal static ConfigEntry<float> NunchuckReach;
        /// <summary>
        /// MaxDamage (1 to 5000) and MinDamage (0 to 5000) are range-checked one entry at a time.
        /// </summary>
        internal static ConfigEntry<int> NunchuckMaxDamage;
        internal static ConfigEntry<int> NunchuckMinDamage;
        internal static ConfigEntry<float> NunchuckKnockback;
        internal static ConfigEntry<float> NunchuckStunSpeed;
        internal static ConfigEntry<float> NunchuckStunTime;
        internal static ConfigEntry<float> NunchuckHitCooldown;
        internal static ConfigEntry<bool> NunchuckFriendlyFire;
        internal static ConfigEntry<float> NunchuckFreeHandleMass;
        internal static ConfigEntry<float> NunchuckChainPull;
        /// <summary>
        /// Each weapon has its own debug switch, and all three default to on.
        /// </summary>
        internal static ConfigEntry<bool> NunchuckDebugLog;

        internal static ConfigEntry<float> ScythePriceMultiplier;
        internal static ConfigEntry<int> ScytheDamage;
        internal static ConfigEntry<float> ScytheSpeedLow;
        internal static ConfigEntry<int> ScytheUses;
        internal static ConfigEntry<float> ScytheHookPull;
        internal static ConfigEntry<float> ScytheHitCooldown;
        internal static ConfigEntry<bool> ScytheFriendlyFire;
        internal static ConfigEntry<float> ScytheBladeRoll;
        internal static ConfigEntry<float> ScytheBalance;
        internal static ConfigEntry<bool> ScytheDebugLog;

        /// <summary>
        /// Priced off the scythe rather than the bat, so with the default multipliers of 1 and 2
        /// the katana costs twice the bat.
        /// </summary>
        internal static ConfigEntry<float> KatanaPriceVsScythe;
        internal static ConfigEntry<int> KatanaBladeDamage;
        internal static ConfigEntry<int> KatanaEnergy;
        internal static ConfigEntry<int> KatanaWaveEnergy;
        internal static ConfigEntry<float> KatanaWaveCooldown;
        internal static ConfigEntry<float> KatanaRiftMinLength;
        internal static ConfigEntry<float> KatanaRiftMaxLength;
        internal static ConfigEntry<float> KatanaRiftDrawSpeed;
        internal static ConfigEntry<float> KatanaRiftDuration;
        /// <summary>
        /// Only the first rift of a chain costs energy, so with defaults 24 and 2 a full charge
        /// pays for 12 chains of up to 3 waves each.
        /// </summary>
        internal static ConfigEntry<int> KatanaChainLength;
        internal static ConfigEntry<float> KatanaChainWindowStart;
        internal static ConfigEntry<float> KatanaChainWindowEnd;
        internal static ConfigEntry<int> KatanaWaveDamage;
        internal static ConfigEntry<float> KatanaWaveSpeed;
        internal static ConfigEntry<float> KatanaWaveLifetime;
        /// <summary>
        /// Width per metre of rift, bounded by WaveSpanMin and WaveSpanMax.
        /// </summary>
        internal static ConfigEntry<float> KatanaWaveSpanPerMetre;
        internal static ConfigEntry<float> KatanaWaveSpanMin;
        internal static ConfigEntry<float> KatanaWaveSpanMax;
        internal static ConfigEntry<float> KatanaWaveGrowth;
        internal static ConfigEntry<float> KatanaWaveThickness;
        internal static ConfigEntry<float> KatanaWaveHeight;
        internal static ConfigEntry<float> KatanaWavePush;
        internal static ConfigEntry<bool> KatanaWaveStopsAtWalls;
        internal static ConfigEntry<bool> KatanaWaveFriendlyFire;
        internal static ConfigEntry<float> KatanaEdgeRoll;
        internal static ConfigEntry<bool> KatanaDebugLog;

        /// <summary>
        /// Each call identifies its entry by the section and key strings. Renaming either one binds
        /// a different entry, so a value a user saved under the old name is no longer read and the
        /// default applies.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // With AcceptableValueRange, BepInEx clamps any value outside the range into it,
            // including one typed into the file by hand.
            NunchuckPriceMultiplier = cfg.Bind("Nunchuck", "PriceMultiplier", 1f,
                new ConfigDescription("Shop price as a multiple of the vanilla baseball bat's.",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            // Worked example with the defaults (low 8, high 30, Min 80, Max 200): a 16 m/s hit
            // gives 80 + 120 × ln 2 / ln 3.75 ≈ 80 + 120 × 0.524 ≈ 143 damage, 8 m/s gives exactly
            // 80, and 30 m/s or faster gives 200.
            NunchuckSpeedLow = cfg.Bind("Nunchuck", "SpeedForMinDamage", 8f,
                new ConfigDescription("Hit speed (m/s) that does MinDamage. Slower hits don't count. "
                    + "Damage climbs on a logarithmic curve from here to MaxDamage at SpeedForMaxDamage: "
                    + "quick gains at first, then ever harder to add more: "
                    + "damage = MinDamage + (MaxDamage - MinDamage) x ln(speed / low) / ln(high / low).",
                    new AcceptableValueRange<float>(0.5f, 100f)));
            // The ratio high / low, 3.75 with the defaults, sets how quickly the curve flattens:
            // the first doubling of speed, from 8 to 16 m/s, already earns just over half of the
            // extra 120 damage.
            NunchuckSpeedHigh = cfg.Bind("Nunchuck", "SpeedForMaxDamage", 30f,
                new ConfigDescription("Hit speed (m/s) that reaches MaxDamage (faster hits don't do more).",
                    new AcceptableValueRange<float>(1f, 200f)));
            NunchuckReach = cfg.Bind("Nunchuck", "HitReach", 0.1f,
                new ConfigDescription("Enemies (and training dummies) this close to the free handle, in metres, "
                    + "count as hit even if it only grazes past.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            NunchuckMaxDamage = cfg.Bind("Nunchuck", "MaxDamage", 200,
                new ConfigDescription("Damage of a hit at SpeedForMaxDamage, and the most a single hit can do.",
                    new AcceptableValueRange<int>(1, 5000)));
            NunchuckMinDamage = cfg.Bind("Nunchuck", "MinDamage", 80,
                new ConfigDescription("Damage of a hit at SpeedForMinDamage. Weaker hits don't count at all: "
                    + "no damage, no push, and no charge (durability) used. Only hits that count use charge, the same amount as a bat hit.",
                    new AcceptableValueRange<int>(0, 5000)));
            // Scales with hit speed, so a 20 m/s hit adds 0.6 × 20 = 12 to the push.
            NunchuckKnockback = cfg.Bind("Nunchuck", "KnockbackPerSpeed", 0.6f,
                new ConfigDescription("Extra push on an enemy for every metre per second of the hit "
                    + "(on top of the physical impact).",
                    new AcceptableValueRange<float>(0f, 20f)));
            // The default of 16 m/s lies between the two damage speeds, so a hit that stuns does
            // at least about 143 damage with the other defaults.
            NunchuckStunSpeed = cfg.Bind("Nunchuck", "StunSpeed", 16f,
                new ConfigDescription("Hits at least this fast (m/s) also stun the enemy (0 = never stun).",
                    new AcceptableValueRange<float>(0f, 100f)));
            NunchuckStunTime = cfg.Bind("Nunchuck", "StunTime", 1.5f,
                new ConfigDescription("Seconds a fast hit stuns an enemy.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // The lower bound of 0.05 s means the cooldown can never be switched off.
            NunchuckHitCooldown = cfg.Bind("Nunchuck", "HitCooldown", 0.35f,
                new ConfigDescription("Seconds before the same enemy or player can be hit again "
                    + "(stops one hit counting several times as it bounces).",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            // Yes/no entries use the overload that takes a plain description string, so they carry
            // no range.
            NunchuckFriendlyFire = cfg.Bind("Nunchuck", "FriendlyFire", true,
                "The free handle hurts other players it hits (never the one holding it).");
            // A fraction of the held handle, so the default 0.35 makes the free handle about a
            // third as heavy.
            NunchuckFreeHandleMass = cfg.Bind("Nunchuck", "FreeHandleMass", 0.35f,
                new ConfigDescription("Weight of the free handle, as a fraction of the held handle's. "
                    + "Heavier hits harder physically but swings more sluggishly.",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            // The lower bound of 0.02 keeps some tug even at the lowest setting.
            NunchuckChainPull = cfg.Bind("Nunchuck", "ChainPullOnHand", 0.2f,
                new ConfigDescription("How much the swinging free handle tugs on the handle you hold "
                    + "(1 = full physics, 0.2 = a fifth). Lower makes it easier to lift and aim; higher feels heavier.",
                    new AcceptableValueRange<float>(0.02f, 1f)));
            NunchuckDebugLog = cfg.Bind("Nunchuck", "DebugLog", true,
                "Write every hit (speed and damage) to LogOutput.log, to help tune the numbers. Turn off later.");

            ScythePriceMultiplier = cfg.Bind("Scythe", "PriceMultiplier", 1f,
                new ConfigDescription("Shop price as a multiple of the vanilla baseball bat's.",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            // One flat value for every cut, unlike the nunchuck's speed curve, so pull speed here
            // only decides whether a cut counts.
            ScytheDamage = cfg.Bind("Scythe", "Damage", 150,
                new ConfigDescription("Damage of every cut (the same however fast you pull).",
                    new AcceptableValueRange<int>(0, 5000)));
            // Threshold only: no maximum speed is paired with it.
            ScytheSpeedLow = cfg.Bind("Scythe", "MinPullSpeed", 2f,
                new ConfigDescription("How fast (m/s) the blade must be pulled towards you, through the enemy, for it to count as a cut.",
                    new AcceptableValueRange<float>(0.1f, 50f)));
            // Read when the charge is set up, which is why the description asks for a restart; at
            // 12 uses each counted cut takes one twelfth of a full charge.
            ScytheUses = cfg.Bind("Scythe", "Uses", 12,
                new ConfigDescription("Cuts per full charge: each cut that counts uses one battery bar (restart to apply).",
                    new AcceptableValueRange<int>(1, 30)));
            // Per m/s of pull, so a 4 m/s cut drags with 1.5 × 4 = 6.
            ScytheHookPull = cfg.Bind("Scythe", "HookPull", 1.5f,
                new ConfigDescription("How hard a cut drags the enemy towards you, per m/s of the pull (0 = not at all).",
                    new AcceptableValueRange<float>(0f, 20f)));
            ScytheHitCooldown = cfg.Bind("Scythe", "HitCooldown", 0.5f,
                new ConfigDescription("Seconds before the same enemy or player can be cut again.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            ScytheFriendlyFire = cfg.Bind("Scythe", "FriendlyFire", true,
                "Cutting through another player hurts them (never the one holding it).");
            // The ±180 range covers one full turn of the blade.
            ScytheBladeRoll = cfg.Bind("Scythe", "BladeRoll", 0f,
                new ConfigDescription("Extra turn of the blade round the shaft, in degrees (restart to apply). "
                    + "With 0 the blade swings out to the side of your last sideways swing; "
                    + "change this only if it ends up pointing up or down instead.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            // Measured from the grip end, in metres along the shaft.
            ScytheBalance = cfg.Bind("Scythe", "BalancePoint", 0.5f,
                new ConfigDescription("Where the scythe balances, in metres from the grip end. "
                    + "Nearer the grip makes the long shaft easier to hold level.",
                    new AcceptableValueRange<float>(0f, 2f)));
            ScytheDebugLog = cfg.Bind("Scythe", "DebugLog", true,
                "Write every cut (pull speed and damage) to LogOutput.log.");

            KatanaPriceVsScythe = cfg.Bind("Katana", "PriceVsScythe", 2f,
                new ConfigDescription("Shop price as a multiple of the Scythe's (2 = twice the Scythe).",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            KatanaBladeDamage = cfg.Bind("Katana", "BladeDamage", 120,
                new ConfigDescription("Damage of every hit with the blade itself, including the scroll-out swing (the vanilla sword does 50).",
                    new AcceptableValueRange<int>(0, 5000)));
            // Like ScytheUses, read when the charge is set up.
            KatanaEnergy = cfg.Bind("Katana", "Energy", 24,
                new ConfigDescription("Energy (battery bars) of a full charge (restart to apply).",
                    new AcceptableValueRange<int>(1, 50)));
            // A value of 0 makes every chain free, and the description's rule of no charging
            // without enough energy then never blocks.
            KatanaWaveEnergy = cfg.Bind("Katana", "WaveEnergy", 2,
                new ConfigDescription("Energy (bars) a charge's first wave uses; the rest of its chain is free. "
                    + "The katana won't charge (E) without enough.",
                    new AcceptableValueRange<int>(0, 50)));
            // The clock starts after the last wave of a chain, not after the first.
            KatanaWaveCooldown = cfg.Bind("Katana", "WaveCooldown", 2f,
                new ConfigDescription("Seconds after a chain's last wave before the katana can be charged (E) again.",
                    new AcceptableValueRange<float>(0f, 30f)));
            KatanaRiftMinLength = cfg.Bind("Katana", "RiftMinLength", 0.5f,
                new ConfigDescription("While charged, a stroke of the blade draws a rift in the air. A rift shorter than this (metres) when the stroke ends fizzles out: no wave, and the katana stays charged.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            KatanaRiftMaxLength = cfg.Bind("Katana", "RiftMaxLength", 1f,
                new ConfigDescription("Longest rift (metres). A stroke that reaches this length ends there: the rift opens and the wave comes out.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // The stroke starts above this speed and ends below half of it, so at the default it
            // starts above 1.5 m/s and ends below 0.75 m/s.
            KatanaRiftDrawSpeed = cfg.Bind("Katana", "RiftDrawSpeed", 1.5f,
                new ConfigDescription("How fast (m/s, round you) the blade must move to start drawing a rift; the stroke ends when it slows to half of this. Slower moves, like aiming, draw nothing.",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            KatanaRiftDuration = cfg.Bind("Katana", "RiftDuration", 2f,
                new ConfigDescription("Seconds an opened rift stays in the air (gaping as its wave comes out, then glowing) before it closes.",
                    new AcceptableValueRange<float>(0.3f, 10f)));
            KatanaChainLength = cfg.Bind("Katana", "ChainLength", 3,
                new ConfigDescription("Rifts one charge can make in a row, each with its own wave. Only the first uses energy.",
                    new AcceptableValueRange<int>(1, 10)));
            // Together with ChainWindowEnd this sets the timing: at the defaults the next stroke
            // must begin between 0.1 s and 1 s after the rift opens.
            KatanaChainWindowStart = cfg.Bind("Katana", "ChainWindowStart", 0.1f,
                new ConfigDescription("After a rift opens, the next stroke counts from this many seconds later...",
                    new AcceptableValueRange<float>(0f, 5f)));
            KatanaChainWindowEnd = cfg.Bind("Katana", "ChainWindowEnd", 1f,
                new ConfigDescription("...and must start within this many seconds, or the katana stops glowing (uncharged) and the cooldown starts.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // Hits once per enemy per wave, so a chain of 3 waves can deal up to 3 × 80 = 240 to
            // one enemy.
            KatanaWaveDamage = cfg.Bind("Katana", "WaveDamage", 80,
                new ConfigDescription("Damage of the wave to each enemy it passes through (once per enemy per wave).",
                    new AcceptableValueRange<int>(0, 5000)));
            // Travel distance is speed times lifetime, so with the defaults a wave flies 20 × 2 =
            // 40 m unless something stops it.
            KatanaWaveSpeed = cfg.Bind("Katana", "WaveTravelSpeed", 20f,
                new ConfigDescription("How fast the wave travels (m/s).",
                    new AcceptableValueRange<float>(0.5f, 100f)));
            KatanaWaveLifetime = cfg.Bind("Katana", "WaveLifetime", 2f,
                new ConfigDescription("How long the wave travels (seconds).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            // Only RiftMinLength and RiftMaxLength (0.5 to 1 m by default) keep the result between
            // 3 and 6 m. Raise RiftMaxLength to 2 m and the 12 m result is limited to
            // WaveSpanMax's 8 m.
            KatanaWaveSpanPerMetre = cfg.Bind("Katana", "WaveWidthPerRiftMetre", 6f,
                new ConfigDescription("The wave's width when it leaves (tip to tip) for every metre of its rift's length (so 3 m for a 0.5 m rift, 6 m for a 1 m one), within WaveSpanMin and WaveSpanMax.",
                    new AcceptableValueRange<float>(0.1f, 30f)));
            // A multiple of the width at launch, so the default 2 doubles a 6 m wave to 12 m by
            // the end of its flight.
            KatanaWaveGrowth = cfg.Bind("Katana", "WaveGrowth", 2f,
                new ConfigDescription("How many times wider the wave is at the end of its flight than when it left (it widens steadily as it flies).",
                    new AcceptableValueRange<float>(1f, 10f)));
            // WaveSpanMin and WaveSpanMax each accept 0.2 to 30 on their own.
            KatanaWaveSpanMin = cfg.Bind("Katana", "WaveSpanMin", 2f,
                new ConfigDescription("Narrowest wave (metres, tip to tip).",
                    new AcceptableValueRange<float>(0.2f, 30f)));
            KatanaWaveSpanMax = cfg.Bind("Katana", "WaveSpanMax", 8f,
                new ConfigDescription("Widest wave (metres, tip to tip).",
                    new AcceptableValueRange<float>(0.2f, 30f)));
            KatanaWaveThickness = cfg.Bind("Katana", "WaveThickness", 1f,
                new ConfigDescription("Depth of the crescent through its middle, front to back (metres); it tapers to a point at each tip.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            KatanaWaveHeight = cfg.Bind("Katana", "WaveHeight", 0.5f,
                new ConfigDescription("Height of the glowing band along the crescent's cutting edge (metres), which is what you see from behind.",
                    new AcceptableValueRange<float>(0.05f, 3f)));
            KatanaWavePush = cfg.Bind("Katana", "WavePush", 3f,
                new ConfigDescription("How hard the wave shoves the enemies it hits (0 = not at all).",
                    new AcceptableValueRange<float>(0f, 50f)));
            // With the default on, the wave breaks on walls, floors and doors before its 40 m of
            // travel is used up.
            KatanaWaveStopsAtWalls = cfg.Bind("Katana", "WaveStopsAtWalls", true,
                "The wave breaks on walls, floors and doors. Off: it passes through everything.");
            // Defaults to off, unlike the nunchuck and scythe friendly-fire entries, which default
            // to on.
            KatanaWaveFriendlyFire = cfg.Bind("Katana", "WaveFriendlyFire", false,
                "The wave hurts other players it passes through (never the one who slashed). "
                + "Off by default, like the vanilla sword outside the arena.");
            // Read when the model is set up, hence the restart. The ±180 range covers a full turn,
            // and 180 flips the edge.
            KatanaEdgeRoll = cfg.Bind("Katana", "EdgeRoll", 0f,
                new ConfigDescription("Extra turn of the katana model round its own length, in degrees "
                    + "(restart to apply). Set 180 if the sharp edge trails behind your swings instead of leading.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            KatanaDebugLog = cfg.Bind("Katana", "DebugLog", true,
                "Write every slash and wave hit to LogOutput.log.");
        }
    }
}
