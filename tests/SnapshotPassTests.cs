/*
 * Checks SnapshotBuilder.Build by asserting on the snapshot it returns after each change to the
 * scene. Several tests call Build once before changing anything, because later assertions depend
 * on what an earlier pass saw, such as a heading or a live nuclear missile. Timed rules are
 * crossed by moving Time.realtimeSinceStartup by hand: the jam age, the weapon range redone at
 * most once a second, and blast lifetimes of six and one and a half seconds.
 */
using System.Linq;
using BepInEx.Logging;
using NOTacMap;
using NuclearOption.Networking;
using UnityEngine;
using Xunit;

// Each test runs the snapshot pass over a small scene of stand-in objects: our side's aircraft,
// flown by the local player at 1000 m, and whatever the test adds.
public class SnapshotPassTests
{
    /// <summary>
    /// The counter is static, so ids stay unique across every test instance; the first unit added
    /// in a run gets 101.
    /// </summary>
    static uint lastId = 100;
    readonly FactionHQ ours = new FactionHQ(), theirs = new FactionHQ();
    readonly Player me;
    readonly Aircraft jet;

    public SnapshotPassTests()
    {
        // The scene is shared static state, so each test starts by destroying what the last one
        // left; xUnit makes a new instance, and so runs this constructor, for every test.
        foreach (var go in Object.FindObjectsOfType<GameObject>())
            Object.Destroy(go);
        // Far enough on that nothing the last test timed carries over
        Time.realtimeSinceStartup += 100f;
        // Set here because no plugin Awake runs in these tests to fill Log.
        Plugin.Log = new ManualLogSource("NOTacMap");
        // Cleared so that only the Player test, which installs its own CombatHUD, has one.
        SceneSingleton<CombatHUD>.i = null;
        me = new Player { HQ = ours };
        GameManager.LocalPlayer = me;
        jet = Add<Aircraft>(ours, 0, 1000, 0);
        me.Aircraft = jet;
    }

    static T Add<T>(FactionHQ hq, float x, float y, float z) where T : Unit
    {
        var unit = new GameObject().AddComponent<T>();
        unit.persistentID = new PersistentID { Id = ++lastId };
        unit.unitName = typeof(T).Name + " " + lastId;
        unit.definition = new UnitDefinition { unitName = typeof(T).Name };
        unit.NetworkHQ = hq;
        unit.transform.position = new Vector3(x, y, z);
        unit.rb = unit.gameObject.AddComponent<Rigidbody>();
        return unit;
    }

    /// <summary>
    /// Runs a whole pass and gives null when the unit is not reported, which is how tests check for
    /// absence.
    /// </summary>
    static UnitSnapshot Built(Unit unit) { return SnapshotBuilder.Build().units.SingleOrDefault(u => u.id == unit.persistentID.Id); }

    static WeaponInfo Weapon(string name, float yield)
    {
        var prefab = new GameObject().AddComponent<Missile>();
        prefab.yield = yield;
        prefab.finArea = 0.1f;
        return new WeaponInfo { weaponName = name, weaponPrefab = prefab.gameObject, massPerRound = 250f };
    }

    void Track(Unit unit, float x, float y, float z, bool observed, float lastSeen = 0f)
    {
        // Replaces any earlier entry, so calling it again with observed false turns a seen contact
        // into a remembered one.
        ours.trackingDatabase[unit.persistentID] = new TrackingInfo { lastPosition = new GlobalPosition(x, y, z), observed = observed, lastSeen = lastSeen };
    }

    [Fact]
    public void UnitsOurOwnAndTrackedOnly()
    {
        var contact = Add<Aircraft>(theirs, 5000, 2000, 5000);
        contact.transform.eulerAngles = new Vector3(0, 90, 0);
        // The contact is tracked 1000 m away from where it really is; the snapshot must give the
        // tracked (4000, 1500, 4000) and the 90 degree yaw.
        Track(contact, 4000, 1500, 4000, true);
        var untracked = Add<Ship>(theirs, 1, 0, 1);

        var seen = Built(contact);
        Assert.Equal((4000f, 1500f, 4000f, 90f, "enemy", "aircraft"), (seen.x, seen.y, seen.z, seen.heading, seen.faction, seen.baseType));
        // Once the contact is unobserved, its turn to 180 must not show: the heading stays at the
        // 90 last seen.
        Track(contact, 4000, 1500, 4000, false);
        contact.transform.eulerAngles = new Vector3(0, 180, 0);
        Assert.Equal(90f, Built(contact).heading);
        // A heading is kept only while its unit is built in every pass
        ours.trackingDatabase.Remove(contact.persistentID);
        SnapshotBuilder.Build();
        // After one pass without the contact, tracking it again gives heading 0 instead of the old
        // 90.
        Track(contact, 4000, 1500, 4000, false);
        Assert.Equal(0f, Built(contact).heading);
        var own = Built(jet);
        Assert.Equal((0f, 1000f, "friendly"), (own.x, own.y, own.faction));
        Assert.Null(Built(untracked));

        // With no HQ, no units are sent, but the unit system still follows
        // GameManager.imperialUnits.
        me.HQ = null;
        GameManager.imperialUnits = true;
        var menu = SnapshotBuilder.Build();
        GameManager.imperialUnits = false;
        Assert.Equal(("imperial", 0), (menu.unitSystem, menu.units.Count));
    }

    [Fact]
    public void Missiles()
    {
        var shooter = Add<Aircraft>(theirs, 9000, 3000, 0);
        var incoming = Add<Missile>(theirs, 5000, 2000, 0);
        incoming.owner = shooter;
        incoming.targetID = jet.persistentID;
        // Tracked as well, so it must still be added as incoming
        Track(incoming, 5000, 2000, 0, true);
        var target = Add<GroundVehicle>(theirs, 300, 0, 300);
        // The friendly missile's target must be given at this tracked 310, 290, not at the
        // vehicle's real 300, 300.
        Track(target, 310, 0, 290, true);
        var wingman = Add<Aircraft>(ours, 100, 1000, 0);
        wingman.Player = new Player { PlayerName = "Wing", CSteamID = 76561198000000001UL };
        var fired = Add<Missile>(ours, 200, 800, 100);
        fired.owner = wingman;
        fired.targetID = target.persistentID;
        var gone = Add<GroundVehicle>(theirs, 0, 0, 900);
        var orphan = Add<Missile>(ours, 0, 500, 500);
        orphan.targetID = gone.persistentID;
        // The orphan's target id no longer resolves, yet it must still report a target, marked
        // destroyed.
        Object.Destroy(gone.gameObject);

        var units = SnapshotBuilder.Build().units;
        var inbound = units.Single(u => u.id == incoming.persistentID.Id);
        Assert.Equal((true, shooter.persistentID.Id, true, true), (inbound.isIncomingMissile, inbound.shooterId, inbound.hasTarget, inbound.targetIsAircraft));
        var friendly = units.Single(u => u.id == fired.persistentID.Id);
        Assert.Equal((false, null, true, 310f, 290f, "Wing", "76561198000000001"),
            (friendly.isIncomingMissile, friendly.shooterId, friendly.hasTarget, friendly.targetX, friendly.targetZ, friendly.ownerName, friendly.ownerSteamId));
        var lost = units.Single(u => u.id == orphan.persistentID.Id);
        Assert.Equal((false, true), (lost.hasTarget, lost.targetDestroyed));
    }

    [Fact]
    public void UnitJamming()
    {
        var site = Add<GroundVehicle>(ours, 0, 0, 0);
        var radar = site.gameObject.AddComponent<Radar>();
        site.radar = radar;
        var jammer = Add<Aircraft>(theirs, 0, 0, 0);
        SnapshotBuilder.Build();
        site.onJam(new Unit.JamEventArgs { jammingUnit = jammer });
        radar.jammed = true;
        // 3.27 s after the jam, jamAge is expected rounded to one decimal, 3.3.
        Time.realtimeSinceStartup += 3.27f;

        var jammed = Built(site);
        Assert.Equal((true, 3.3f, jammer.persistentID.Id), (jammed.jammed, jammed.jamAge, jammed.jammedBy));
        // With its radar destroyed, site.radar compares equal to null, so the site must report
        // radarDestroyed and not jammed, even though radar.jammed is still true.
        Object.Destroy(radar);
        Assert.Equal((true, false), (Built(site).radarDestroyed, Built(site).jammed));
    }

    [Fact]
    public void Player()
    {
        jet.pilots = new[] { new Pilot { pilotType = Pilot.PilotType.Helicopter } };
        // 100 m/s is expected back as 360 km/h (100 × 3.6).
        jet.rb.velocity = new Vector3(0, 0, 100);
        jet.transform.eulerAngles = new Vector3(0, 45, 0);
        var hud = new GameObject().AddComponent<CombatHUD>();
        // This value is expected back rounded to two decimals, 0.46.
        hud.jamAccumulation = 0.456f;
        SceneSingleton<CombatHUD>.i = hud;
        var jammer = Add<Aircraft>(theirs, 0, 0, 0);
        SnapshotBuilder.Build();
        jet.onJam(new Unit.JamEventArgs { jammingUnit = jammer });

        var player = SnapshotBuilder.Build().player;
        Assert.Equal(("Aircraft", true, jet.persistentID.Id, 0.46f, jammer.persistentID.Id, 360f, 1000f, 45f),
            (player.type, player.isHelicopter, player.id, player.jam, player.jammedBy, player.speedKmh, player.y, player.heading));
        hud.jamAccumulation = 0f;
        // With no jam accumulated, jammedBy must be dropped even though a jam event was raised.
        Assert.Null(SnapshotBuilder.Build().player.jammedBy);
    }

    [Fact]
    public void Loadout()
    {
        var bomb = Weapon("Mk 1", 1000f);
        bomb.bomb = true;
        jet.weaponStations.Add(new WeaponStation { WeaponInfo = new WeaponInfo { weaponName = "Gun", gun = true, airRating = 1f }, Ammo = 400 });
        jet.weaponStations.Add(new WeaponStation { WeaponInfo = bomb, Ammo = 2 });
        jet.weaponStations.Add(new WeaponStation { WeaponInfo = Weapon("Nuke", 1000000f), Ammo = 1 });
        // This selects the bomb station, so only loadout[1] is marked selected; n counts stations
        // from 0.
        jet.currentStation = jet.weaponStations[1];

        var loadout = SnapshotBuilder.Build().loadout;
        Assert.Equal((0, "Gun", true, 1f, 400, false), (loadout[0].n, loadout[0].name, loadout[0].gun, loadout[0].air, loadout[0].ammo, loadout[0].selected));
        Assert.Equal((true, true, 2, 200f, 0f), (loadout[1].bomb, loadout[1].selected, loadout[1].ammo, loadout[1].reach, loadout[1].blast));
        Assert.Equal((1300f, 0f), (loadout[2].blast, loadout[2].reach));
    }

    [Fact]
    public void WeaponRangeRedoneAtMostOnceASecond()
    {
        jet.weaponStations.Add(new WeaponStation { WeaponInfo = new WeaponInfo { range = 20000f, minAlignment = 0.9f }, Ammo = 2 });
        // No station is selected yet, so no range is sent.
        Assert.Null(SnapshotBuilder.Build().weaponRange);
        jet.currentStation = jet.weaponStations[0];
        jet.weaponsArmed = true;
        jet.rb.velocity = new Vector3(0, 0, 200);

        // The expected 22855.7 is the station's 20000 m range plus 200 m/s × 14.28 s ≈ 2855.7 m.
        var range = SnapshotBuilder.Build().weaponRange;
        // 200 m/s for the 14.28 s that a fall from 1000 m takes
        Assert.Equal(22855.7f, range.maxRange, 0.1f);
        Assert.Equal((0.9f, true), (range.minAlignment, range.armed));
        jet.rb.velocity = new Vector3();
        // Half a second later the stopped jet must still get the old range, because it has not
        // been recomputed.
        Time.realtimeSinceStartup += 0.5f;
        Assert.Equal(22855.7f, SnapshotBuilder.Build().weaponRange.maxRange, 0.1f);
        // 1.1 s after the first value the range is redone with zero speed, which leaves the plain
        // 20000.
        Time.realtimeSinceStartup += 0.6f;
        Assert.Equal(20000f, SnapshotBuilder.Build().weaponRange.maxRange);
    }

    [Fact]
    public void BombImpact()
    {
        var bomb = Weapon("Mk 1", 1000f);
        bomb.bomb = true;
        jet.weaponStations.Add(new WeaponStation { WeaponInfo = bomb, Ammo = 2 });
        jet.currentStation = jet.weaponStations[0];
        jet.rb.velocity = new Vector3(0, 0, 100);
        // The fall from 1000 m takes about 14.3 s, so at 100 m/s the impact lands roughly 1430 m
        // ahead, inside the asserted 1000 to 1600.
        jet.radarAlt = 1000f;

        var sea = SnapshotBuilder.Build().bombImpact;
        Assert.Equal((0f, 0f, 14.3f), (sea.x, sea.y, sea.fallTime));
        Assert.InRange(sea.z, 1000f, 1600f);
        var block = new GameObject().AddComponent<BoxCollider>();
        block.transform.position = new Vector3(0, 50, sea.z);
        // A 100 m tall box centred at y 50 has its top at 100, which is where the bomb must stop.
        block.size = new Vector3(100, 100, 2000);
        // Exclusion zones do not stop a bomb
        var zone = new GameObject().AddComponent<BoxCollider>();
        zone.gameObject.layer = 12;
        zone.transform.position = new Vector3(0, 200, sea.z);
        zone.size = new Vector3(100, 400, 2000);
        // This box reaches up to 400 m, yet the impact stays at the block's 100, so the pass must
        // leave layer 12 out of its mask.
        Assert.Equal(100f, SnapshotBuilder.Build().bombImpact.y);
        jet.gearDeployed = true;
        Assert.Null(SnapshotBuilder.Build().bombImpact);
    }

    Missile Nuke()
    {
        var nuke = Add<Missile>(ours, 1000, 100, 1000);
        nuke.yield = 1000000f;
        // The nuke runs one pass while live and is then disabled, so the next pass sees a nuclear
        // missile end.
        SnapshotBuilder.Build();
        nuke.disabled = true;
        return nuke;
    }

    [Fact]
    public void NuclearMissileEndingBesideAShockwaveIsDrawnForSixSeconds()
    {
        Nuke();
        // A shockwave 100 m from the ended nuke places the blast at the shockwave's spot, 1100,
        // 1000.
        new GameObject().AddComponent<Shockwave>().transform.position = new Vector3(1100, 0, 1000);

        var blast = SnapshotBuilder.Build().blasts.Single();
        Assert.Equal((1100f, 1000f, 1300f, true), (blast.x, blast.z, blast.r, blast.friendly));
        Time.realtimeSinceStartup += 5.9f;
        Assert.Single(SnapshotBuilder.Build().blasts);
        // That makes 6.1 s in all, past six seconds, so the blast is gone.
        Time.realtimeSinceStartup += 0.2f;
        Assert.Null(SnapshotBuilder.Build().blasts);
    }

    [Fact]
    public void NuclearMissileEndingWithNoShockwaveIsDroppedAfterOneAndAHalfSeconds()
    {
        Nuke();
        SnapshotBuilder.Build();
        // 1.6 s with no shockwave is past the 1.5 s wait, so a shockwave that appears later finds
        // nothing to pair with.
        Time.realtimeSinceStartup += 1.6f;
        SnapshotBuilder.Build();
        new GameObject().AddComponent<Shockwave>().transform.position = new Vector3(1000, 0, 1000);
        Assert.Null(SnapshotBuilder.Build().blasts);
    }

    [Fact]
    public void AirbasesWaypointsAndMarkedTargets()
    {
        var airbase = new GameObject().AddComponent<Airbase>();
        airbase.airbaseName = "North";
        airbase.currentHQ = theirs;
        airbase.transform.position = new Vector3(100, 5, 200);
        airbase.runways.Add(new Runway { start = new GlobalPosition(0, 5, 0), end = new GlobalPosition(0, 5, 2500) });
        me.waypoints.Add(new GlobalPosition(10, 0, 20));
        var primary = Add<GroundVehicle>(theirs, 500, 0, 500);
        Track(primary, 510, 0, 490, true);
        var hidden = Add<Ship>(theirs, 900, 0, 900);
        // Last seen 12.5 s before now gives lostFor 12.5, and the lost target keeps its last
        // tracked x of 800, not its real 900.
        Track(hidden, 800, 0, 800, false, Time.realtimeSinceStartup - 12.5f);
        jet.markedTargets.Add(primary);
        jet.markedTargets.Add(hidden);

        var snapshot = SnapshotBuilder.Build();
        var north = snapshot.airbases.Single();
        Assert.Equal(("North", "enemy", 100f, 200f, 2500f), (north.name, north.faction, north.x, north.z, north.runways.Single().endZ));
        Assert.Equal((10f, 20f), (snapshot.waypoints.Single().x, snapshot.waypoints.Single().z));
        var marked = snapshot.markedTargets;
        // marked[0] is primary as the first marked target, and it sits at its tracked x of 510.
        Assert.Equal((primary.persistentID.Id, true, false, 510f), (marked[0].id, marked[0].isPrimary, marked[0].lost, marked[0].x));
        Assert.Equal((false, true, 12.5f, 800f, hidden.unitName), (marked[1].isPrimary, marked[1].lost, marked[1].lostFor, marked[1].x, marked[1].name));
    }
}
