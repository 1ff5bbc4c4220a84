// Stand-in for the game the plugin is loaded into: its units, sides, weapons and world as plain
// fields that the host sets, with only the little logic their names promise.
using System.Collections.Generic;
using System.Linq;
using NuclearOption.Networking;
using UnityEngine;

public struct PersistentID
{
    public uint Id;

    public static readonly PersistentID None = new PersistentID();

    public bool TryGetUnit(out Unit unit) { return UnitRegistry.TryGetUnit(this, out unit); }

    public static bool operator ==(PersistentID a, PersistentID b) { return a.Id == b.Id; }
    public static bool operator !=(PersistentID a, PersistentID b) { return a.Id != b.Id; }
    public override bool Equals(object other) { return other is PersistentID id && id.Id == Id; }
    public override int GetHashCode() { return (int)Id; }
}

public static class UnitRegistry
{
    // Units in the scene, found by their persistent id.
    public static bool TryGetUnit(PersistentID id, out Unit unit)
    {
        unit = Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u.persistentID == id);
        return unit != null;
    }
}

// A place in the game's world, which stays put when the scene's local origin moves.
public struct GlobalPosition
{
    public float x, y, z;

    public GlobalPosition(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public Vector3 ToLocalPosition() { return new Vector3(x, y, z) - Datum.origin; }

    public static GlobalPosition operator +(GlobalPosition p, Vector3 v) { return new GlobalPosition(p.x + v.x, p.y + v.y, p.z + v.z); }
    public static GlobalPosition operator -(GlobalPosition p, Vector3 v) { return p + v * -1f; }
    public static Vector3 operator -(GlobalPosition a, GlobalPosition b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
}

public static class Datum
{
    // Where the scene's local origin lies in the world.
    public static Vector3 origin;

    public static GlobalPosition ToGlobalPosition(this Vector3 local)
    {
        var p = local + origin;
        return new GlobalPosition(p.x, p.y, p.z);
    }

    public static GlobalPosition GlobalPosition(this Component component) { return component.transform.position.ToGlobalPosition(); }
}

public static class FastMath
{
    public static float Distance(GlobalPosition a, GlobalPosition b) { return (a - b).magnitude; }
}

public static class LevelInfo
{
    // Sea-level density in kg/m³, thinning by e every 8,500 m of height.
    public static float GetAirDensity(float altitude) { return 1.225f * (float)System.Math.Exp(-altitude / 8500f); }
}

public enum PhysicsLayers
{
    ExclusionZonesMask = 1 << 12,
}

public class UnitDefinition
{
    public string unitName;
    public Vector3 spawnOffset;
    // The icon of this type on the map; the game's art is a blank placeholder here.
    public Texture2D mapIcon = new Texture2D(64, 64);
}

public class Unit : MonoBehaviour
{
    public class JamEventArgs
    {
        public Unit jammingUnit;
    }

    // Raised by the game each time something jams this unit.
    public System.Action<JamEventArgs> onJam;
    public PersistentID persistentID;
    public string unitName;
    public UnitDefinition definition;
    public FactionHQ NetworkHQ;
    public Rigidbody rb;
    public Component radar;
    public bool disabled;
}

public class Radar : MonoBehaviour
{
    public bool jammed;

    public bool IsJammed() { return jammed; }
}

public class Pilot
{
    public enum PilotType { Fixed, Helicopter }

    public PilotType pilotType;
}

public class Aircraft : Unit
{
    public Pilot[] pilots;
    public Player Player;
    public bool gearDeployed;
    // Height above the ground below
    public float radarAlt;
    public List<WeaponStation> weaponStations = new List<WeaponStation>();
    // The selected station, or null
    public WeaponStation currentStation;
    public bool weaponsArmed;
    public List<Unit> markedTargets = new List<Unit>();
}

public class Missile : Unit
{
    public Unit owner;
    public PersistentID targetID;
    public float yield;
    public bool armed;
    public float dragCoef;
    public float finArea;

    public float GetYield() { return yield; }
    public bool IsArmed() { return armed; }
    public float GetDragCoef(float angleOfAttack) { return dragCoef; }
    public float GetFinArea() { return finArea; }
}

public class GroundVehicle : Unit { }
public class Building : Unit { }
public class Ship : Unit { }
public class PilotDismounted : Unit { }

public class Shockwave : MonoBehaviour { }

public class CombatHUD : MonoBehaviour
{
    // How much jamming has built up on your own aircraft, 0 to 1
    public float jamAccumulation;
}

public static class SceneSingleton<T>
{
    // The one instance in the scene, set by the host.
    public static T i;
}

public class WeaponStation
{
    public WeaponInfo WeaponInfo;
    public int Ammo;
}

public class WeaponInfo
{
    public string weaponName;
    public bool gun;
    public bool bomb;
    public bool glideBomb;
    public GameObject weaponPrefab;
    public float massPerRound;
    public float muzzleVelocity;
    // How well it does against air, surface and radar targets
    public float airRating;
    public float surfaceRating;
    public float radarRating;
    // How far it carries on its own, and how closely the aircraft must point at a target to fire
    public float range;
    public float minAlignment;

    // Its own range, plus the ground that a round released at this speed covers while it falls
    // from this height.
    public float GetMaxRange(float speed, float altitude)
    {
        return range + speed * Mathf.Sqrt(2f * Mathf.Max(altitude, 0f) / 9.81f);
    }
}

public class TrackingInfo
{
    // Where our side last saw the unit, and whether it sees it now
    public GlobalPosition lastPosition;
    public bool observed;
    // The real time it was last seen
    public float lastSeen;

    public GlobalPosition GetPosition() { return lastPosition; }
    public bool Observed() { return observed; }
}

public class FactionHQ
{
    public Dictionary<PersistentID, TrackingInfo> trackingDatabase = new Dictionary<PersistentID, TrackingInfo>();

    // Our side knows where its own units are, and where its tracking last put the others.
    public bool TryGetKnownPosition(Unit unit, out GlobalPosition position)
    {
        if (unit.NetworkHQ == this)
        {
            position = unit.GlobalPosition();
            return true;
        }
        var found = trackingDatabase.TryGetValue(unit.persistentID, out var info);
        position = found ? info.GetPosition() : default;
        return found;
    }
}

public enum FactionMode { Neutral, Friendly, Enemy, Spectator }

public static class GameManager
{
    // Null in a menu
    public static Player LocalPlayer;
    // The player's units setting
    public static bool imperialUnits;
}

public class Airbase : MonoBehaviour
{
    public string airbaseName;
    public FactionHQ currentHQ;
    public bool hangarsAvailable;
    public List<Runway> runways = new List<Runway>();
}

public class Runway
{
    public GlobalPosition start;
    public GlobalPosition end;
}

public static class DynamicMap
{
    // An HQ is friendly when it is the local player's and enemy when it is another; a player with
    // no HQ spectates where that is allowed.
    public static FactionMode GetFactionMode(FactionHQ hq, bool allowSpectator)
    {
        var local = GameManager.LocalPlayer?.HQ;
        if (local == null)
            return allowSpectator ? FactionMode.Spectator : FactionMode.Neutral;
        if (hq == null)
            return FactionMode.Neutral;
        return hq == local ? FactionMode.Friendly : FactionMode.Enemy;
    }
}

namespace NuclearOption.Networking
{
    public enum PlayerNameContext { Transcript }

    public class Player
    {
        public string PlayerName;
        public ulong CSteamID;
        public FactionHQ HQ;
        // The aircraft this player flies, or null
        public Aircraft Aircraft;
        public List<GlobalPosition> waypoints = new List<GlobalPosition>();

        public string GetDisplayName(PlayerNameContext context) { return PlayerName; }
    }
}
