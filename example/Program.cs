// Plays the host's part, as MelonLoader inside BONELAB would: starts SuppressionMod and drives it frame by frame.
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

// The loader finds the mod through the MelonInfo attribute of its assembly
var info = Assembly.Load("SuppressionMod").GetCustomAttribute<MelonInfoAttribute>();
// The loader's way in: the attribute names the mod class, which is built through its parameterless
// constructor and then initialised.
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();

// The player's rig: a head with the camera and the listener, two hands, and a gun in the right one
var rig = new GameObject("RigManager").AddComponent<RigManager>();
var head = Make("Head", rig.transform, new Vector3(0f, 1.7f, 0f), Vector3.forward);
head.gameObject.AddComponent<Camera>();
head.gameObject.AddComponent<AudioListener>();
Player.RigManager = rig;
Player.Head = head;
Player.LeftHand = Make("LeftHand", rig.transform, new Vector3(-0.3f, 1.2f, 0.3f), Vector3.forward).gameObject.AddComponent<Hand>();
Player.RightHand = Make("RightHand", rig.transform, new Vector3(0.3f, 1.2f, 0.3f), Vector3.forward).gameObject.AddComponent<Hand>();
var gun = Make("Gun", null, new Vector3(0.3f, 1.3f, 0.4f), Vector3.forward);
Player.RightHand.attachedObject = gun.gameObject;
// Called only once Player holds the rig, head and hands, as the tests' Reset also does.
mod.OnSceneWasLoaded(1, "Example");

// The player aims across the face; an enemy 30 m ahead aims 1 m beside the head
var gunMuzzle = Make("Muzzle", gun, new Vector3(0.3f, 1.5f, 0.9f), new Vector3(-1f, 0f, 0f));
var enemyMuzzle = Make("EnemyMuzzle", null, new Vector3(1f, 1.7f, 30f), new Vector3(0f, 0f, -1f));
var health = new GameObject("PlayerHealth").AddComponent<Player_Health>();
// Last, not First: each start of the mod adds another page of this name, and the newest belongs to
// the running one.
var menu = (Page)Page.Root.Elements.Last(e => e.Name == "Suppression");
var gettingHit = (BoolElement)((Page)menu.Elements.First(e => e.Name == "Triggers")).Elements.First(e => e.Name == "Getting Hit");

float clock = 0f;
Run(0.5f, "at rest");
// This muzzle lies under the gun held in the right hand, so the bullet is the player's own, and
// the vignette should stay at zero even though it crosses the face.
new GameObject("Bullet").AddComponent<Projectile>().SetBulletObject(gunMuzzle, null, null);
Run(0.3f, "own bullet fired");
new GameObject("Bullet").AddComponent<Projectile>().SetBulletObject(enemyMuzzle, null, null);
Run(0.3f, "enemy bullet 1 m from head");
Run(1.5f, "recovering");
Run(2.5f, "recovered");
health.TakeDamage(20f);
Run(0.3f, "hit");
Run(1.5f, "recovering");
Run(2.5f, "recovered");
gettingHit.Toggle();
health.TakeDamage(20f);
Run(0.3f, "hit with Getting Hit off");
gettingHit.Toggle();  // back on for the next run

void Run(float seconds, string what)
{
    // Rounded, not cast: seconds × 60 in float can land just under a whole number, and a bare cast
    // would then run one frame short.
    for (int i = 0; i < (int)Math.Round(seconds * 60f); i++)
    {
        Time.deltaTime = 1f / 60f;
        clock += Time.deltaTime;
        mod.OnUpdate();
    }
    // Looked up again after every run, because Find gives the newest child of this name if the
    // overlay has been rebuilt.
    var overlay = head.Find("SuppressionOverlay");
    var lowpass = head.gameObject.GetComponent<AudioLowPassFilter>();
    Console.WriteLine($"{clock,5:F2}s  {what,-28} vignette {Alpha(overlay, "Vignette"):F2}  flat {Alpha(overlay, "Flat"):F2}  " +
        $"overlay {(overlay.gameObject.activeSelf ? "on " : "off")}  low-pass {(lowpass.enabled ? $"{lowpass.cutoffFrequency,5:F0} Hz" : "off     ")}  volume {AudioListener.volume:F2}");
}

static float Alpha(Transform overlay, string image) => overlay.Find(image).gameObject.GetComponent<Image>().color.a;

static Transform Make(string name, Transform parent, Vector3 position, Vector3 forward)
{
    var t = new GameObject(name).transform;
    t.SetParent(parent, false);
    t.position = position;
    t.forward = forward;
    return t;
}
