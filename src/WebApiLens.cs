using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace NOTacMap
{
    // The map snapshot: everything the map page knows about one instant of the game.
    class UnitSnapshot
    {
        /// <summary>
        /// The unit's persistent id, the same number that jammedBy, shooterId and targetId refer
        /// to.
        /// </summary>
        public uint id;
        public string name;
        public string type;
        public string baseType;
        public string faction;

        /// <summary>
        /// Flags marked like this are left out of the JSON when false, so the page must read a
        /// missing flag as false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isPlayer;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isIncomingMissile;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isHelicopter;

        // If this unit's radar has been destroyed
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool radarDestroyed;

        // If this unit's radar is being jammed right now
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool jammed;

        // Seconds since the last jamming hit - absent when not jammed or no hit was seen
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public float? jamAge;

        // The unit jamming it - absent when unknown
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? jammedBy;

        // The unit that fired this missile - set only for missiles incoming at us
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? shooterId;

        // Blast radius of a nuclear warhead in metres - zero unless the missile is nuclear
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float blastRadius;

        // Set for any missile
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isMissile;
        /// <summary>
        /// Set when the missile's owner is the aircraft you fly.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isMyMissile;

        // A missile of our side - with the name and Steam id of the player who fired it, when a player did
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isFriendlyMissile;
        /// <summary>
        /// Both stay null, and are left out, for a friendly missile not fired by a player.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ownerName;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ownerSteamId;

        // Set only when the unit has a target
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool hasTarget;
        /// <summary>
        /// True only together with hasTarget.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool targetIsAircraft;
        /// <summary>
        /// No attribute here, since zero is a real coordinate. Whether these three are written is
        /// decided by the ShouldSerialize methods below, which Newtonsoft.Json finds by name, so
        /// renaming a field without its method makes it always written.
        /// </summary>
        public float targetX;
        public float targetY;
        public float targetZ;
        // The target's unit name and id - absent when unknown
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string targetName;
        /// <summary>
        /// An id of 0 is left out as well.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public uint targetId;

        // This missile had a target and the target has since been destroyed
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool targetDestroyed;

        // Speed in km/h - only for missiles and friendly aircraft
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float speedKmh;

        // Position in the game's world coordinates, and heading in degrees
        public float x;
        public float y;
        public float z;
        /// <summary>
        /// Rounded to a tenth of a degree. For a unit our side does not see right now, the last
        /// heading seen is sent again.
        /// </summary>
        public float heading;

        // Target coordinates are written only when there is a target
        public bool ShouldSerializetargetX() { return hasTarget; }
        public bool ShouldSerializetargetY() { return hasTarget; }
        public bool ShouldSerializetargetZ() { return hasTarget; }
    }

    class AirbaseSnapshot
    {
        public string name;
        public string faction;
        public float x;
        public float z;
        public bool hangarsAvailable;
        /// <summary>
        /// Starts empty, so an airbase without runways is written with an empty array rather than
        /// null.
        /// </summary>
        public List<RunwaySnapshot> runways = new List<RunwaySnapshot>();
    }

    class RunwaySnapshot
    {
        public float startX;
        public float startZ;
        public float endX;
        public float endZ;
    }

    class WaypointSnapshot
    {
        public float x;
        public float z;
    }

    class MarkedTargetSnapshot
    {
        public uint id;
        public bool lost;
        public float lostFor; // seconds since the target was lost, when lost
        public float x;
        public float y;
        public float z;
        public string name;
        public bool isPrimary;
    }

    // How far the weapon selected right now reaches.
    class WeaponRangeSnapshot
    {
        public float maxRange;
        public float minAlignment;
        public bool armed;
    }

    // One weapon station on your plane.
    class LoadoutStation
    {
        public int n;            // station index, 0 first
        public string name;      // weapon name
        public float air;
        public float surface;
        public float radar;
        public bool gun;         // weapon is a gun
        public bool bomb;        // weapon is a bomb
        public int ammo;         // rounds left
        public bool selected;    // selected right now
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float blast;      // warhead blast radius in metres, 0 unless it is nuclear
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public float reach;      // blast reach of a dropped bomb, in metres
    }

    class PlayerSnapshot
    {
        public string type;
        public bool isHelicopter;
        public uint id;

        // How much of this aircraft's jamming has built up, 0 (clean) to 1 (completely smothered)
        public float jam;

        // The unit jamming it - absent when unknown
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? jammedBy;
        /// <summary>
        /// Always written, unlike the unit speed, which is left out at zero.
        /// </summary>
        public float speedKmh;
        public float x;
        public float y;
        public float z;
        public float heading;
    }

    // Where a dropped bomb would come down, and how long it falls.
    class BombImpactSnapshot
    {
        public float x;
        public float y;
        public float z;
        public float fallTime; // seconds until it comes down
    }

    // A nuclear detonation still worth drawing - its place in the game's world, how far
    // its blast reached, and whether it was our side's weapon.
    class BlastSnapshot
    {
        /// <summary>
        /// Numbered from 1 in the order detonations are found, never reused while the add-on runs.
        /// </summary>
        public uint id;
        public float x;
        public float z;
        public float r; // metres
        public bool friendly;
    }

    class MapSnapshot
    {
        public double t;
        public string unitSystem;

        // Your own aircraft, when you are in one
        public PlayerSnapshot player;
        /// <summary>
        /// These lists start empty rather than null, so they are always written, as an empty array
        /// when there is nothing.
        /// </summary>
        public List<UnitSnapshot> units = new List<UnitSnapshot>();
        public List<AirbaseSnapshot> airbases = new List<AirbaseSnapshot>();
        public List<WaypointSnapshot> waypoints = new List<WaypointSnapshot>();
        public List<MarkedTargetSnapshot> markedTargets = new List<MarkedTargetSnapshot>();

        // Range of the selected weapon
        public WeaponRangeSnapshot weaponRange;

        // Your aircraft's weapon stations
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<LoadoutStation> loadout;

        // Where the dropped bomb comes down, when one is about to be dropped.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BombImpactSnapshot bombImpact;

        // Nuclear detonations of the last few seconds - sent only while there is one.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<BlastSnapshot> blasts;
    }
}
