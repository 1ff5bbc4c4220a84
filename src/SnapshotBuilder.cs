/*
 * Reads the live game into a MapSnapshot for the map page and can serialize it to JSON with
 * Newtonsoft. Build is the entry point: it works out which missiles are aimed at your aircraft,
 * then feeds unit ids from three sources through AddUnit, which deduplicates them. It then adds
 * your aircraft, its loadout, the selected weapon's range, the bomb impact point and marked
 * targets, followed by nuclear blasts, airbases and waypoints. Static caches and watch lists carry
 * state from one call to the next: jam notes, last headings, per-weapon shapes and radii, and
 * watched nuclear missiles. These are plain collections, so overlapping calls to Build would share
 * them without any locking.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NuclearOption.Networking;
using UnityEngine;

namespace NOTacMap
{
    static class SnapshotBuilder
    {
        // Who last jammed each unit, and when - recorded from the unit's own jam events as
        // units are met, since the game's jamming bar is read only for your own aircraft.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Unit, JamNote> jamNotes =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Unit, JamNote>();
        /// <summary>
        /// jammer stays 0 until a jam event naming a jamming unit arrives, and callers treat 0 as
        /// no known jammer; time is the realtimeSinceStartup of the latest such event.
        /// </summary>
        class JamNote { public uint jammer; public float time; }
        /// <summary>
        /// Shared by FillJamming and FillPlayerJamming, so only the first failure in either of them
        /// is logged.
        /// </summary>
        static bool jamErrorLogged;

        /// <summary>
        /// The first request for a unit creates its note, stores it in the weak table and
        /// subscribes once to that unit's onJam; later requests return the same note. Jam events
        /// raised before the first request are never recorded.
        /// </summary>
        static JamNote JamNoteOf(Unit unit)
        {
            JamNote note;
            if (jamNotes.TryGetValue(unit, out note))
                return note;
            note = new JamNote();
            jamNotes.Add(unit, note);
            // The handler writes into the captured note, so readers see updates without another
            // lookup; events with no jamming unit leave the previous jammer and time in place.
            unit.onJam += delegate(Unit.JamEventArgs args) {
                if (args.jammingUnit != null)
                {
                    note.jammer = args.jammingUnit.persistentID.Id;
                    note.time = Time.realtimeSinceStartup;
                }
            };
            return note;
        }

        static void FillJamming(Unit unit, UnitSnapshot snap)
        {
            // Where reading the radar fails, this unit simply carries no jamming line.
            try
            {
                // A destroyed radar is still referenced, but compares equal to null
                var detector = unit.radar;
                // Unity overloads == so that a destroyed object compares equal to null while the
                // reference itself is still set; this pairing singles out a radar that has been
                // destroyed, and jamming is not read for it.
                if (!ReferenceEquals(detector, null) && detector == null)
                {
                    snap.radarDestroyed = true;
                    return;
                }

                // A unit without a detector, or whose detector is not a Radar, gets no jamming
                // fields, and no note or subscription is created for it.
                var radar = unit.radar as Radar;
                if (radar == null)
                    return;
                var note = JamNoteOf(unit);
                if (radar.IsJammed())
                {
                    snap.jammed = true;
                    // The jammer and its time are recorded together. Without them, jamAge and
                    // jammedBy stay null and are left out. The age is rounded to a tenth of a
                    // second, so 3.27 becomes 3.3.
                    if (note.jammer != 0)
                    {
                        // The age counts from the most recent jam event, not from when jamming
                        // began.
                        snap.jamAge = Round1(Time.realtimeSinceStartup - note.time);
                        snap.jammedBy = note.jammer;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Failures after the first one return silently, so a fault that repeats every
                // frame logs once only.
                if (jamErrorLogged) return;
                jamErrorLogged = true;
                Plugin.Log.LogWarning("NOTacMap: reading the jamming of a unit failed, jamming is left out for it: " + e.Message);
            }
        }

        /// <summary>
        /// Jamming comes from the CombatHUD singleton's jamAccumulation, rounded to two decimals
        /// (0.4567 becomes 0.46), and is 0 when no HUD exists. jammedBy is the last jammer recorded
        /// in the note, with no check on how long ago that was.
        /// </summary>
        static void FillPlayerJamming(Aircraft aircraft, PlayerSnapshot player)
        {
            try
            {
                player.id = aircraft.persistentID.Id;
                // Called every time so that your aircraft's onJam subscription exists before its
                // jamming is needed.
                var note = JamNoteOf(aircraft);
                var hud = SceneSingleton<CombatHUD>.i;
                player.jam = hud != null ? (float)System.Math.Round(hud.jamAccumulation, 2) : 0f;
                if (player.jam > 0f && note.jammer != 0)
                    player.jammedBy = note.jammer;
            }
            catch (System.Exception e)
            {
                if (jamErrorLogged) return;
                jamErrorLogged = true;
                Plugin.Log.LogWarning("NOTacMap: reading your jamming failed, jamming is left out: " + e.Message);
            }
        }

        // Aircraft types whose pilot type has been logged already
        static readonly HashSet<string> loggedPilotTypes = new HashSet<string>();

        /// <summary>
        /// Decides from the first pilot's pilotType alone, and returns false when there are no
        /// pilots or the first one is null. The log entry is written once for each aircraft type
        /// name.
        /// </summary>
        static bool IsHelicopter(Aircraft aircraft)
        {
            var pilots = aircraft.pilots;
            if (pilots == null || pilots.Length == 0 || pilots[0] == null)
                return false;
            var pilotType = pilots[0].pilotType;
            var name = aircraft.definition != null ? aircraft.definition.unitName : aircraft.GetType().Name;
            if (loggedPilotTypes.Add(name))
                Plugin.Log.LogInfo($"NOTacMap: aircraft '{name}' has pilot type {pilotType}.");
            return pilotType == Pilot.PilotType.Helicopter;
        }

        /// <summary>
        /// Rounds to one decimal place, so 3.27 becomes 3.3 and -12.34 becomes -12.3.
        /// </summary>
        static float Round1(float value) { return Mathf.Round(value * 10f) / 10f; }

        // Blast radius in metres of a nuclear warhead, from its yield, rounded to 10 m -
        // zero for anything up to the nuclear threshold
        internal static float BlastRadiusOf(float yield)
        {
            // Takes roughly the cube root of the yield, scales it by 1.3 and rounds it to whole
            // tens of metres. For a yield of 1,000,000 the cube root is about 99.95, which scaled
            // gives 129.9 and rounds to 1300 m. Any yield up to and including NukeYield returns 0.
            return yield > NukeYield
                ? Mathf.Round(Mathf.Pow(yield, 0.3333f) * 13f / 10f) * 10f
                : 0f;
        }

        // The falling shape of each bomb type, read once from its prefab
        static readonly Dictionary<WeaponInfo, BombShape> bombShapes = new Dictionary<WeaponInfo, BombShape>();
        /// <summary>
        /// Shared by every failure path of BombImpactOf, so only the first exception is logged.
        /// </summary>
        static bool bombErrorLogged;

        /// <summary>
        /// Drag inputs for each weapon type; a null entry is cached when the prefab has no Missile,
        /// so the lookup is not repeated for that type.
        /// </summary>
        sealed class BombShape
        {
            public float dragCoef;
            public float finArea;
            public float mass;
        }

        // The path a falling bomb takes, in steps that grow by 0.04 s each
        static readonly List<GlobalPosition> bombPath = new List<GlobalPosition>(40);

        /// <summary>
        /// Returns null for anything that is not a free-fall bomb with ammo left, when the landing
        /// gear is down, or when there is no rigidbody. Otherwise it steps the fall under gravity
        /// and quadratic drag until the path drops below y = 0. It then linecasts along that path
        /// to find the first collider hit and reports that point with the fall time.
        /// </summary>
        static BombImpactSnapshot BombImpactOf(Aircraft aircraft, WeaponStation station)
        {
            try
            {
                var info = station?.WeaponInfo;
                if (info == null || !info.bomb || info.glideBomb || info.gun || station.Ammo <= 0
                    || aircraft.gearDeployed || aircraft.rb == null)
                    return null;

                if (!bombShapes.TryGetValue(info, out var shape))
                {
                    var missile = info.weaponPrefab != null ? info.weaponPrefab.GetComponent<Missile>() : null;
                    shape = missile == null ? null : new BombShape
                    {
                        dragCoef = missile.GetDragCoef(0.5f * Mathf.Deg2Rad),
                        finArea = missile.GetFinArea(),
                        mass = info.massPerRound,
                    };
                    bombShapes[info] = shape;
                }
                // The mass check protects the division in normFac that follows.
                if (shape == null || shape.mass <= 0f)
                    return null;

                // The fall starts below the aircraft's reference point, lowered by the y of its
                // spawnOffset.
                var position = aircraft.GlobalPosition() - Vector3.up * aircraft.definition.spawnOffset.y;
                // The payload leaves at the aircraft's own velocity (less a quarter second of
                // gravity) plus its muzzle speed along where the aircraft is pointed.
                var velocity = aircraft.rb.velocity - Vector3.up * Kinematics.Gravity * 0.25f + info.muzzleVelocity * aircraft.transform.forward;
                var timeSinceRelease = 0.5f;
                // Drag deceleration equals normFac times speed squared. Air density is read once
                // at the aircraft's altitude and kept for the whole fall.
                var normFac = 0.5f * shape.dragCoef * LevelInfo.GetAirDensity(aircraft.GlobalPosition().y)
                    * shape.finArea / shape.mass;

                bombPath.Clear();
                bombPath.Add(position);
                bool splashed = false;
                for (int step = 0; step < 32; step++)
                {
                    timeSinceRelease += 0.04f;
                    var previous = position;
                    // The position moves with the old velocity first, and the velocity is updated
                    // afterwards with the same step length.
                    position += velocity * timeSinceRelease;
                    if (position.y < 0f)
                    {
                        // below sea level this step - reach back to where it crossed
                        var cross = previous.y / (previous.y - position.y);
                        bombPath.Add(previous + (position - previous) * Mathf.Clamp01(cross));
                        splashed = true;
                        break;
                    }

                    bombPath.Add(position);
                    velocity -= (Vector3.up * Kinematics.Gravity + velocity.normalized * normFac * velocity.sqrMagnitude)
                        * timeSinceRelease;
                }
                // A path still above sea level after all 32 steps gives no impact at all, even if
                // it would have met terrain earlier, because the linecasts only run once a
                // crossing has been found.
                if (!splashed)
                    return null;

                // The first thing hit along the path is where it lands.
                var impact = bombPath[bombPath.Count - 1];
                for (int step = 1; step < bombPath.Count; step++)
                {
                    // The path is stored in global coordinates and turned into local ones for
                    // physics. The mask casts against every layer except the exclusion-zone layer.
                    if (Physics.Linecast(
                        bombPath[step - 1].ToLocalPosition(),
                        bombPath[step].ToLocalPosition(),
                        out var hit,
                        ~(int)PhysicsLayers.ExclusionZonesMask))
                    {
                        impact = hit.point.ToGlobalPosition();
                        break;
                    }
                }

                return new BombImpactSnapshot
                {
                    x = Round1(impact.x),
                    y = Round1(impact.y),
                    z = Round1(impact.z),
                    fallTime = Round1(Kinematics.FallTime(aircraft.radarAlt, aircraft.rb.velocity.y)),
                };
            }
            catch (System.Exception e)
            {
                if (bombErrorLogged) return null;
                bombErrorLogged = true;
                Plugin.Log.LogWarning("NOTacMap: working out where your bomb would land failed, the impact point is left out: " + e.Message);
                return null;
            }
        }

        // Blast reach in metres of a conventional warhead, from its yield
        internal static float ReachOf(float yield)
        {
            // Only yields above 0 and up to NukeYield give a reach. For a yield of 1000 the cube
            // root is about 9.99, and times 20 that rounds to 200 m.
            return yield > 0f && yield <= NukeYield
                ? Mathf.Round(Mathf.Pow(yield, 0.3333f) * 20f)
                : 0f;
        }

        /// <summary>
        /// Only free-fall bombs get a reach. The result is cached per weapon type and logged once.
        /// Nuclear bombs get 0 here because ReachOf excludes them, and their size comes from
        /// BlastOfWeapon instead.
        /// </summary>
        static float ReachOfWeapon(WeaponInfo info)
        {
            if (info == null || !info.bomb || info.glideBomb)
                return 0f;
            if (!weaponReach.TryGetValue(info, out var reach))
            {
                var missile = info.weaponPrefab != null ? info.weaponPrefab.GetComponent<Missile>() : null;
                reach = missile != null ? ReachOf(missile.GetYield()) : 0f;
                weaponReach[info] = reach;
                Plugin.Log.LogInfo($"NOTacMap: bomb '{info.weaponName}': blast reach {reach} m.");
            }
            return reach;
        }

        static readonly Dictionary<WeaponInfo, float> weaponReach = new Dictionary<WeaponInfo, float>();
        /// <summary>
        /// Instance ids of shockwaves already paired with a missile, so that one shockwave cannot
        /// count as a second missile's detonation.
        /// </summary>
        static readonly HashSet<int> shockwavesClaimed = new HashSet<int>();

        /// <summary>
        /// endedAt is -1 until the missile is first seen disabled; armed holds the armed flag as it
        /// was last read in WatchNuke.
        /// </summary>
        sealed class NukeWatch
        {
            public Missile missile;
            public float x;
            public float z;
            public float radius;
            public bool friendly;
            public bool armed;
            public float lastSeen;
            public float endedAt = -1f;
        }

        /// <summary>
        /// Keyed by the missile's persistent id; entries are removed only by UpdateBlasts.
        /// </summary>
        static readonly Dictionary<uint, NukeWatch> nukeWatches = new Dictionary<uint, NukeWatch>();
        static readonly List<uint> nukeEnded = new List<uint>();
        /// <summary>
        /// recentBlasts and recentBlastTimes are parallel lists, where each index in one matches
        /// the same index in the other, so they are always added to and removed from together.
        /// </summary>
        static readonly List<BlastSnapshot> recentBlasts = new List<BlastSnapshot>();
        static readonly List<float> recentBlastTimes = new List<float>();
        /// <summary>
        /// Gives each detonation a new increasing id, so the page can tell blasts apart.
        /// </summary>
        static uint blastCounter;
        /// <summary>
        /// Yields above this count as nuclear; at or below it, as conventional.
        /// </summary>
        const float NukeYield = 100000f;
        const float ShockwaveWaitSeconds = 1.5f; // time to wait for the game's shockwave after a nuclear missile ends
        const float ShockwaveNear = 600f;        // metres between the end and the shockwave to pair them
        const float BlastSendSeconds = 6f;       // how long a detonation stays worth drawing
        const float NukeLostSeconds = 20f;       // a missing missile gives up after this

        /// <summary>
        /// Called each time AddUnit builds a nuclear missile. It creates the watch the first time,
        /// then overwrites every field and refreshes lastSeen on each later call.
        /// </summary>
        static void WatchNuke(uint id, Missile missile, float x, float z, float radius, bool friendly)
        {
            if (!nukeWatches.TryGetValue(id, out var watch))
            {
                watch = new NukeWatch();
                nukeWatches[id] = watch;
            }
            watch.missile = missile;
            watch.x = x;
            watch.z = z;
            watch.radius = radius;
            watch.friendly = friendly;
            watch.armed = missile.IsArmed();
            watch.lastSeen = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Time of the last GetMaxRange call and its result, reused between recalculations.
        /// </summary>
        static float lastWeaponRangeCalcTime;
        static float lastLiveMaxRange;

        /// <summary>
        /// Sorts each watched missile into one of several cases. A live missile is kept unless it
        /// has gone unseen for 20 s. A destroyed object is dropped with no blast. A disabled
        /// missile is paired with an unclaimed shockwave within 600 m and recorded as a blast. If
        /// no shockwave appears within 1.5 s, it is dropped as a fizzle. Removals are collected in
        /// nukeEnded, because the dictionary cannot change while it is being enumerated.
        /// </summary>
        static void UpdateBlasts(MapSnapshot snapshot)
        {
            var now = Time.realtimeSinceStartup;
            nukeEnded.Clear();
            foreach (var kv in nukeWatches)
            {
                var watch = kv.Value;
                var missile = watch.missile;
                // Unity's null comparison is what marks a destroyed missile object here.
                var destroyed = missile == null;
                if (!destroyed && !missile.disabled)
                {
                    if (now - watch.lastSeen > NukeLostSeconds)
                        nukeEnded.Add(kv.Key);
                    continue;
                }
                if (destroyed)
                {
                    nukeEnded.Add(kv.Key);
                    continue;
                }
                // Stamped only once, the first time the missile is seen disabled, which starts the
                // 1.5 s wait.
                if (watch.endedAt < 0f)
                    watch.endedAt = now;

                var position = missile.GlobalPosition();

                // A real detonation leaves the game's shockwave near where the missile ended.
                Shockwave shock = null;
                // Searches the whole scene for shockwaves on each call, for each disabled missile,
                // until the watch ends.
                foreach (var candidate in Object.FindObjectsOfType<Shockwave>())
                {
                    if (candidate == null) continue;
                    if (shockwavesClaimed.Contains(candidate.GetInstanceID())) continue;
                    if (FastMath.Distance(candidate.transform.GlobalPosition(), position) < ShockwaveNear)
                    {
                        shock = candidate;
                        break;
                    }
                }

                if (shock != null)
                {
                    var ground = shock.transform.GlobalPosition();
                    // When more than 64 claims have built up, all of them are forgotten at once.
                    if (shockwavesClaimed.Count > 64)
                        shockwavesClaimed.Clear();
                    shockwavesClaimed.Add(shock.GetInstanceID());
                    Plugin.Log.LogInfo($"NOTacMap: a nuclear missile ended and the game made a shockwave there: it went off (warhead armed flag {(watch.armed || missile.IsArmed())}).");
                    recentBlasts.Add(new BlastSnapshot
                    {
                        id = ++blastCounter,
                        x = Round1(ground.x),
                        z = Round1(ground.z),
                        r = watch.radius,
                        friendly = watch.friendly,
                    });
                    recentBlastTimes.Add(now);
                    nukeEnded.Add(kv.Key);
                    continue;
                }

                // Something else ended it - a fizzle. No shockwave nearby after this long
                // means there will not be one coming.
                if (now - watch.endedAt > ShockwaveWaitSeconds)
                {
                    Plugin.Log.LogInfo($"NOTacMap: a nuclear missile ended and the game made no shockwave: it did not go off (warhead armed flag {(watch.armed || missile.IsArmed())}).");
                    nukeEnded.Add(kv.Key);
                }
            }
            foreach (var id in nukeEnded)
                nukeWatches.Remove(id);

            // Walking backwards keeps the indexes not yet visited valid while RemoveAt shifts
            // later items. A blast recorded at t = 100 is dropped on the first call after t = 106.
            for (int i = recentBlasts.Count - 1; i >= 0; i--)
            {
                if (now - recentBlastTimes[i] > BlastSendSeconds)
                {
                    recentBlasts.RemoveAt(i);
                    recentBlastTimes.RemoveAt(i);
                }
            }
            // Copied, so pruning on later calls does not change a list already handed out; when
            // there are no blasts the field stays null and is left out of the JSON.
            if (recentBlasts.Count > 0)
                snapshot.blasts = new List<BlastSnapshot>(recentBlasts);
        }


        // Blast radius of each weapon type, read once from its prefab's yield - zero for a
        // conventional one.
        static readonly Dictionary<WeaponInfo, float> weaponBlast = new Dictionary<WeaponInfo, float>();

        /// <summary>
        /// Cached per weapon type, whether or not it has a Missile prefab; logged once, and only
        /// for nuclear weapons.
        /// </summary>
        static float BlastOfWeapon(WeaponInfo info)
        {
            if (info == null)
                return 0f;
            if (!weaponBlast.TryGetValue(info, out var radius))
            {
                var missile = info.weaponPrefab != null ? info.weaponPrefab.GetComponent<Missile>() : null;
                radius = missile != null ? BlastRadiusOf(missile.GetYield()) : 0f;
                weaponBlast[info] = radius;
                if (radius > 0f)
                    Plugin.Log.LogInfo($"NOTacMap: '{info.weaponName}' is a nuclear weapon, blast radius {radius} m.");
            }
            return radius;
        }

        /// <summary>
        /// Maps the HQ's mode through GetFactionMode; any mode other than the three named ones is
        /// reported as neutral.
        /// </summary>
        static string FactionString(FactionHQ hq)
        {
            switch (DynamicMap.GetFactionMode(hq, true))
            {
                case FactionMode.Friendly:
                    return "friendly";
                case FactionMode.Enemy:
                    return "enemy";
                case FactionMode.Spectator:
                    return "spectator";
                default:
                    return "neutral";
            }
        }

        /// <summary>
        /// Last heading sent for each unit id, pruned in Build to the units built in that pass.
        /// </summary>
        static readonly Dictionary<uint, float> lastHeadings = new Dictionary<uint, float>();
        /// <summary>
        /// These three sets are reused from one call to the next and cleared at the start of every
        /// Build.
        /// </summary>
        static readonly HashSet<PersistentID> seenIds = new HashSet<PersistentID>();
        static readonly HashSet<uint> builtUnitIds = new HashSet<uint>();
        static readonly HashSet<PersistentID> incomingIds = new HashSet<PersistentID>();

        // Adds one unit to the snapshot, once per pass
        static void AddUnit(PersistentID id, ref PassContext context, ref PassSets sets)
        {
            // The id is marked as seen before the unit is looked up, so an id that is missing or
            // disabled is also skipped for the rest of the pass.
            if (!sets.seen.Add(id))
                return;
            if (!UnitRegistry.TryGetUnit(id, out var unit) || unit == null || unit.disabled)
                return;

            // Our side's tracked position when it has one - the last seen position for a
            // unit we cannot see right now - otherwise the unit's own.
            GlobalPosition position;
            // The position from our side's tracking database is used when one exists, even if the
            // unit could be read directly.
            bool found = context.localHq.trackingDatabase.TryGetValue(id, out var info);
            if (found)
                position = info.GetPosition();
            else
                position = unit.GlobalPosition();

            // When the unit is not observed, the last heading seen is sent again rather than
            // zero, which read on the map as the marker turning its back on you.
            float heading;
            // A unit that is untracked or currently observed sends its real heading and stores it.
            // One that is tracked but unobserved repeats the stored value: a unit last seen at 90
            // keeps 90, and one never seen observed gets 0.
            if (!found || info.Observed())
            {
                heading = Round1(unit.transform.eulerAngles.y);
                lastHeadings[id.Id] = heading;
            }
            else if (!lastHeadings.TryGetValue(id.Id, out heading))
            {
                heading = 0f;
            }
            var faction = FactionString(unit.NetworkHQ);
            // Speed is m/s times 3.6, so 250 m/s becomes 900 km/h. Units other than missiles and
            // friendly aircraft, or those without a rigidbody, get 0, which is then left out of
            // the JSON.
            var snap = new UnitSnapshot
            {
                id = id.Id,
                name = unit.unitName,
                type = unit.definition != null ? unit.definition.unitName : unit.GetType().Name,
                isHelicopter = unit is Aircraft aircraft && IsHelicopter(aircraft),
                baseType = unit is Aircraft ? "aircraft" : unit is GroundVehicle ? "groundvehicle" : unit is Building ? "building" : unit is Ship ? "ship" : unit is PilotDismounted ? "pilot" : "other",
                faction = faction,
                isPlayer = faction == "friendly" && unit is Aircraft friendlyAircraft && friendlyAircraft.Player != null,
                // Missiles coming at us
                isIncomingMissile = sets.incomingMissileIds.Contains(id),
                speedKmh = ((unit is Missile || (faction == "friendly" && unit is Aircraft)) && unit.rb != null)
                    ? Round1(unit.rb.velocity.magnitude * 3.6f) : 0f,
                x = Round1(position.x),
                y = Round1(position.y),
                z = Round1(position.z),
                heading = heading,
            };

            if (unit is Missile missile)
            {
                snap.isMissile = true;
                snap.blastRadius = BlastRadiusOf(missile.GetYield());
                // Each pass that builds a nuclear missile starts its watch or refreshes it, so
                // lastSeen shows whether it is still present.
                if (snap.blastRadius > 0f)
                    WatchNuke(id.Id, missile, snap.x, snap.z, snap.blastRadius, faction == "friendly");
                snap.isMyMissile = context.playerAircraft != null && missile.owner == context.playerAircraft;
                snap.isFriendlyMissile = snap.faction == "friendly";
                // shooterId is only filled in for missiles in the incoming set.
                if (snap.isIncomingMissile && missile.owner != null)
                    snap.shooterId = missile.owner.persistentID.Id;
                // The owner's name and Steam id are filled in only for friendly missiles fired by
                // a player's aircraft.
                if (snap.isFriendlyMissile && missile.owner is Aircraft ownerAircraft && ownerAircraft.Player != null)
                {
                    snap.ownerName = ownerAircraft.Player.GetDisplayName(NuclearOption.Networking.PlayerNameContext.Transcript);
                    snap.ownerSteamId = ownerAircraft.Player.CSteamID.ToString();
                }
                // The missile's target, where our side knows where it is
                if (missile.targetID.TryGetUnit(out var target) && target != null && !target.disabled
                    && context.localHq.TryGetKnownPosition(target, out var targetPosition))
                {
                    // The target coordinates are where our side believes the target is, taken from
                    // TryGetKnownPosition.
                    snap.hasTarget = true;
                    snap.targetIsAircraft = target is Aircraft;
                    snap.targetX = targetPosition.x;
                    snap.targetY = targetPosition.y;
                    snap.targetZ = targetPosition.z;
                    snap.targetName = target.unitName;
                    snap.targetId = target.persistentID.Id;
                }
                else if (missile.targetID != PersistentID.None)
                {
                    // It had a target and the target is gone now.
                    if (!missile.targetID.TryGetUnit(out var lost) || lost == null || lost.disabled)
                        snap.targetDestroyed = true;
                }
            }

            // Jamming is read for every unit built, missiles included.
            FillJamming(unit, snap);

            // Missiles and buildings get no icon
            if (!(unit is Missile) && !(unit is Building))
                UnitIconCapture.Want(unit.definition);
            context.snapshot.units.Add(snap);
            // Records the units actually built, which Build uses to prune lastHeadings.
            sets.builtIds.Add(id.Id);
        }

        /// <summary>
        /// Serialization honours the JsonProperty attributes and ShouldSerialize methods on the
        /// snapshot classes, so default or null fields are left out.
        /// </summary>
        internal static string BuildJson() { return JsonConvert.SerializeObject(Build()); }

        /// <summary>
        /// Reads the game once into a snapshot, on the main thread. Without an HQ of your own (in a
        /// menu, spectating) the lists stay empty and nothing else is read.
        /// </summary>
        internal static MapSnapshot Build()
        {
            // One clock reading serves the snapshot time, the range throttle, the lostFor values
            // and blast expiry.
            var now = Time.realtimeSinceStartup;
            var snapshot = new MapSnapshot { t = now, unitSystem = GameManager.imperialUnits ? "imperial" : "metric" };
            var local = GameManager.LocalPlayer;
            var hq = local?.HQ;
            // Returning early here also skips UpdateBlasts, so nuclear watches are not advanced
            // while you have no HQ.
            if (hq == null)
                return snapshot;
            var aircraft = local.Aircraft;

            var context = new PassContext { localHq = hq, playerAircraft = aircraft, snapshot = snapshot };
            seenIds.Clear();
            incomingIds.Clear();
            builtUnitIds.Clear();
            var sets = new PassSets { seen = seenIds, incomingMissileIds = incomingIds, builtIds = builtUnitIds };
            // Missiles coming at you are found before any unit is added, since a unit is added
            // only once and these must be added as incoming.
            var units = Object.FindObjectsOfType<Unit>();
            if (aircraft != null)
                foreach (var unit in units)
                    if (unit is Missile missile && missile.targetID == aircraft.persistentID)
                        incomingIds.Add(missile.persistentID);
            // After the incoming missiles come your own side's units in the scene, then every id
            // in the tracking database; duplicates across these sources are dropped in AddUnit.
            foreach (var id in incomingIds)
                AddUnit(id, ref context, ref sets);
            foreach (var unit in units)
                if (unit.NetworkHQ == hq)
                    AddUnit(unit.persistentID, ref context, ref sets);
            foreach (var id in hq.trackingDatabase.Keys)
                AddUnit(id, ref context, ref sets);
            // ToList takes a copy, because removing keys while enumerating the dictionary would
            // throw. A unit that drops out and later returns starts without a remembered heading.
            foreach (var id in lastHeadings.Keys.Where(id => !builtUnitIds.Contains(id)).ToList())
                lastHeadings.Remove(id);

            if (aircraft != null)
            {
                var position = aircraft.GlobalPosition();
                // In m/s; used both for the km/h figure and for GetMaxRange.
                var speed = aircraft.rb != null ? aircraft.rb.velocity.magnitude : 0f;
                snapshot.player = new PlayerSnapshot
                {
                    type = aircraft.definition != null ? aircraft.definition.unitName : aircraft.GetType().Name,
                    isHelicopter = IsHelicopter(aircraft),
                    speedKmh = Round1(speed * 3.6f),
                    x = Round1(position.x),
                    y = Round1(position.y),
                    z = Round1(position.z),
                    heading = Round1(aircraft.transform.eulerAngles.y),
                };
                FillPlayerJamming(aircraft, snapshot.player);

                // Stations are compared to this by reference to mark the selected one.
                var selected = aircraft.currentStation;
                snapshot.loadout = new List<LoadoutStation>();
                for (int n = 0; n < aircraft.weaponStations.Count; n++)
                {
                    var station = aircraft.weaponStations[n];
                    var info = station.WeaponInfo;
                    snapshot.loadout.Add(new LoadoutStation
                    {
                        n = n,
                        name = info.weaponName,
                        air = info.airRating,
                        surface = info.surfaceRating,
                        radar = info.radarRating,
                        gun = info.gun,
                        bomb = info.bomb,
                        ammo = station.Ammo,
                        selected = station == selected,
                        blast = BlastOfWeapon(info),
                        reach = ReachOfWeapon(info),
                    });
                }
                if (selected != null)
                {
                    // The game's range sum is redone at most once a second.
                    if (now - lastWeaponRangeCalcTime >= 1f)
                    {
                        lastWeaponRangeCalcTime = now;
                        lastLiveMaxRange = selected.WeaponInfo.GetMaxRange(speed, position.y);
                    }
                    snapshot.weaponRange = new WeaponRangeSnapshot
                    {
                        maxRange = lastLiveMaxRange,
                        minAlignment = selected.WeaponInfo.minAlignment,
                        armed = aircraft.weaponsArmed,
                    };
                    // null unless the selected station holds a free-fall bomb that can be
                    // simulated, in which case the field is left out of the JSON.
                    snapshot.bombImpact = BombImpactOf(aircraft, selected);
                }

                // Only index 0 is marked primary, so if the first target has no known position, no
                // entry is marked primary.
                for (int i = 0; i < aircraft.markedTargets.Count; i++)
                {
                    var target = aircraft.markedTargets[i];
                    if (!hq.TryGetKnownPosition(target, out var known))
                        continue;
                    // A target with no track counts as not lost; lostFor is measured from the
                    // track's lastSeen.
                    hq.trackingDatabase.TryGetValue(target.persistentID, out var track);
                    var lost = track != null && !track.Observed();
                    snapshot.markedTargets.Add(new MarkedTargetSnapshot
                    {
                        id = target.persistentID.Id,
                        lost = lost,
                        lostFor = lost ? Round1(now - track.lastSeen) : 0f,
                        x = Round1(known.x),
                        y = Round1(known.y),
                        z = Round1(known.z),
                        name = target.unitName,
                        isPrimary = i == 0,
                    });
                }
            }

            // Runs after the units are added, so missiles built in this pass have already
            // refreshed their watches.
            UpdateBlasts(snapshot);

            // Every airbase in the scene is included, whatever its faction.
            foreach (var airbase in Object.FindObjectsOfType<Airbase>())
            {
                var place = airbase.GlobalPosition();
                var airbaseSnap = new AirbaseSnapshot
                {
                    name = airbase.airbaseName,
                    faction = FactionString(airbase.currentHQ),
                    x = Round1(place.x),
                    z = Round1(place.z),
                    hangarsAvailable = airbase.hangarsAvailable,
                };
                foreach (var runway in airbase.runways)
                    airbaseSnap.runways.Add(new RunwaySnapshot
                    {
                        startX = Round1(runway.start.x),
                        startZ = Round1(runway.start.z),
                        endX = Round1(runway.end.x),
                        endZ = Round1(runway.end.z),
                    });
                snapshot.airbases.Add(airbaseSnap);
            }
            foreach (var waypoint in local.waypoints)
                snapshot.waypoints.Add(new WaypointSnapshot { x = Round1(waypoint.x), z = Round1(waypoint.z) });
            return snapshot;
        }
        /// <summary>
        /// Passed by ref into AddUnit; its fields are references, so the units list is shared with
        /// the snapshot being built.
        /// </summary>
        private struct PassContext
        {
            public FactionHQ localHq;
            public Aircraft playerAircraft;
            public MapSnapshot snapshot;
        }
        /// <summary>
        /// Holds the three reused static sets for one pass: ids already seen, missiles aimed at
        /// you, and ids actually built.
        /// </summary>
        private struct PassSets
        {
            public HashSet<PersistentID> seen;
            public HashSet<PersistentID> incomingMissileIds;
            public HashSet<uint> builtIds;
        }
    }
}
