// The host's part, in place of the game and the plugin loader: builds a small scene of stand-in
// objects, loads the plugin as the loader would, then runs frames until stopped.
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using NuclearOption.Networking;
using UnityEngine;

var ours = new FactionHQ();
var theirs = new FactionHQ();
uint lastId = 0;

T Add<T>(FactionHQ hq, string type, float x, float y, float z) where T : Unit
{
    var unit = new GameObject(type).AddComponent<T>();
    unit.persistentID = new PersistentID { Id = ++lastId };
    unit.unitName = type + " " + lastId;
    unit.definition = new UnitDefinition { unitName = type };
    unit.NetworkHQ = hq;
    unit.transform.position = new Vector3(x, y, z);
    unit.rb = unit.gameObject.AddComponent<Rigidbody>();
    return unit;
}

// Your aircraft, at 2000 m and 200 m/s north, with a bomb and a missile station
var jet = Add<Aircraft>(ours, "Fighter", 0, 2000, 0);
jet.rb.velocity = new Vector3(0, 0, 200);
jet.radarAlt = 2000;
var bombPrefab = new GameObject("Bomb prefab").AddComponent<Missile>();
bombPrefab.yield = 1000;
bombPrefab.dragCoef = 0.3f;
bombPrefab.finArea = 0.1f;
var bomb = new WeaponInfo { weaponName = "Bomb", bomb = true, surfaceRating = 1, massPerRound = 250, weaponPrefab = bombPrefab.gameObject };
var missile = new WeaponInfo { weaponName = "Missile", airRating = 1, radarRating = 0.5f, range = 30000, minAlignment = 0.95f };
jet.weaponStations.Add(new WeaponStation { WeaponInfo = bomb, Ammo = 2 });
jet.weaponStations.Add(new WeaponStation { WeaponInfo = missile, Ammo = 4 });
jet.currentStation = jet.weaponStations[0];
jet.weaponsArmed = true;
var me = new Player { PlayerName = "You", HQ = ours, Aircraft = jet };
jet.Player = me;
GameManager.LocalPlayer = me;

// An enemy aircraft that our side tracks, and its missile coming at you
var enemy = Add<Aircraft>(theirs, "Bomber", 20000, 5000, 20000);
enemy.transform.eulerAngles = new Vector3(0, 225, 0);
ours.trackingDatabase[enemy.persistentID] = new TrackingInfo { lastPosition = new GlobalPosition(20000, 5000, 20000), observed = true };
var shot = Add<Missile>(theirs, "Missile", 15000, 4000, 15000);
shot.owner = enemy;
shot.targetID = jet.persistentID;

var airbase = new GameObject("Airbase").AddComponent<Airbase>();
airbase.airbaseName = "Home";
airbase.currentHQ = ours;
airbase.runways.Add(new Runway { start = new GlobalPosition(-1000, 0, 0), end = new GlobalPosition(1000, 0, 0) });
me.waypoints.Add(new GlobalPosition(10000, 0, 10000));
jet.markedTargets.Add(enemy);

var pluginType = Assembly.Load("NOTacMap").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (MonoBehaviour)new GameObject(pluginType.Name).AddComponent(pluginType);
System.Console.WriteLine("Icons of this scene's unit types: Fighter, Bomber. Ctrl+C stops.");
while (true)
{
    Thread.Sleep(50);
    Time.realtimeSinceStartup += 0.05f;
    plugin.SendMessage("Update");
}
