/*
 * xUnit tests drive the mod the way the host would. Host's static constructor deletes saved
 * preferences, starts one mod from its MelonInfo attribute and builds the player's rig, and each
 * test's constructor calls Reset for a new scene, full volume, default menu values and a settled
 * level. Tests then fire bullets through Projectile.SetBulletObject or deal damage through
 * Player_Health.TakeDamage, step frames at 60 per second, and read the result back from the
 * overlay's image alphas, the head's low-pass filter and AudioListener.volume. Settings change
 * only by pressing BoneMenu elements, as a player would. Player, Page.Root, AudioListener.volume
 * and Host are all static and shared, so parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuppressionMod.Tests
{
    // Each test starts with default settings and the level at rest; levels are read 0.3 s in, within the 0.35 s hold
    public class CoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each one; the mod and
        /// the rig are made only once, in Host's static constructor.
        /// </summary>
        public CoreTests() { Host.Reset(); }

        // ===== START =====

        [Fact]
        public void StartPatchesBothMethodsAndBuildsTheMenuPage()
        {
            // Collects every method patched in the process as Type.Method, whichever Harmony
            // instance patched it.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("Projectile.SetBulletObject", patched);
            Assert.Contains("Player_Health.TakeDamage", patched);
            Assert.Contains(Page.Root.Elements, e => e.Name == "Suppression");
        }

        // ===== NEAR MISS =====

        // add = 0.25 + p*p*0.55 (+0.15 under 0.3 m), p = 1 - miss/4.2
        [Theory]
        [InlineData(1.0f, 20f, 0.569f)]
        [InlineData(0.2f, 20f, 0.899f)]
        [InlineData(3.0f, 20f, 0.295f)]
        [InlineData(4.5f, 20f, 0f)]
        [InlineData(1.0f, -20f, 0f)]
        [InlineData(1.0f, 80f, 0f)]
        public void NearMissAddsMoreTheCloserItPasses(float miss, float along, float expected)
        {
            // The muzzle sits miss metres beside the head and along metres ahead of it, firing
            // along -z, so the bullet passes the head at a distance of miss; along -20 puts it
            // behind the head, firing away.
            Host.Fire(Host.Shooter(miss, along));
            Host.Frames(0.3f);
            // For miss 1.0: p = 1 - 1/4.2 = 0.762, p*p*0.55 = 0.319, plus 0.25 gives 0.569. For
            // 0.2 the extra 0.15 under 0.3 m lifts 0.749 to 0.899, and 4.5 lies past 4.2 and adds
            // nothing.
            Assert.Equal(expected, Host.Level, 0.01f);
        }

        [Fact]
        public void NearMissFollowsItsTriggerAndIntensity()
        {
            Host.Set(false, "Triggers", "Near Misses");
            Host.Fire(Host.Shooter(1f, 20f));
            Host.Frames(0.3f);
            Assert.Equal(0f, Host.Level);

            Host.Set(true, "Triggers", "Near Misses");
            for (int i = 0; i < 5; i++) Host.Element<FloatElement>("Intensity").Decrease();
            Host.Fire(Host.Shooter(1f, 20f));
            Host.Frames(0.3f);
            // Intensity moves in steps of 0.1 (one Increase from 1.0 gives 1.1 in the menu test),
            // so five presses leave 0.5 and the same near miss adds half of 0.569.
            Assert.Equal(0.569f * 0.5f, Host.Level, 0.01f);
        }

        // ===== OWN BULLETS =====

        [Theory]
        [InlineData("proxy")]
        [InlineData("emitter")]
        [InlineData("held")]
        [InlineData("hand")]
        public void OwnBulletsAddNothing(string how)
        {
            // The gun has no parent; only the hand's attachedObject ties it to the player.
            var gun = Host.Make("Gun", null, new Vector3(0.3f, 1.2f, 0.3f));
            // The hand case starts the bullet at (0.3, 1.2, 0.6), 0.3 m ahead of the right hand
            // and under neither rig nor gun. The other cases start 20 m out and 1 m beside the
            // head, where an enemy bullet would add 0.569.
            var muzzle = how == "hand" ? Host.Shooter(0.3f, 0.6f, 1.2f) : Host.Shooter(1f, 20f);
            // Only the held case puts the muzzle under the gun; the stub's SetParent leaves its
            // world position where Shooter put it.
            if (how == "held") muzzle.SetParent(gun, true);
            Player.RightHand.attachedObject = gun.gameObject;
            // This part lies under the rig and carries the Rigidbody or TriggerRefProxy passed as
            // emitter or proxy in those two cases.
            var part = Host.Make("Part", Player.RigManager.transform, Vector3.zero).gameObject;

            Host.Fire(muzzle, how == "emitter" ? part.AddComponent<Rigidbody>() : null,
                how == "proxy" ? part.AddComponent<TriggerRefProxy>() : null);
            Host.Frames(0.3f);
            // The rig is shared by every test, so the hand is emptied before an assertion failure
            // could skip this line.
            Player.RightHand.attachedObject = null;
            Assert.Equal(0f, Host.Level);
        }

        // ===== HIT =====

        [Fact]
        public void HitGivesFullSuppressionUnlessNoDamageOrHitTriggerOff()
        {
            // Both a zero-damage hit and a 10-point hit taken with Getting Hit off are expected to
            // leave the level at zero.
            Host.Hit(0f);
            Host.Set(false, "Triggers", "Getting Hit");
            Host.Hit(10f);
            Host.Frames(0.3f);
            Assert.Equal(0f, Host.Level);

            Host.Set(true, "Triggers", "Getting Hit");
            Host.Hit(10f);
            Host.Frames(0.3f);
            // A hit drives the level to full: vignette alpha 0.95, read as 0.95 / 0.95 = 1.
            Assert.Equal(1f, Host.Level, 0.01f);
        }

        // ===== RISE AND RECOVERY =====

        [Fact]
        public void LevelRisesHoldsThenRecoversOverThreeSeconds()
        {
            Host.Hit(10f);
            Host.Frames(1f / 60f);
            // One frame after the hit the level is most of the way up but not yet at 1, so the
            // rise spans more than one frame.
            Assert.InRange(Host.Level, 0.8f, 0.85f);
            Host.Frames(0.3f);
            Assert.Equal(1f, Host.Level, 0.01f);
            Host.Frames(1.5f);
            Assert.InRange(Host.Level, 0.5f, 0.56f);
            // About 3.22 s after the hit some level remains; by about 3.72 s it must be exactly
            // zero, not merely small.
            Host.Frames(1.4f);
            Assert.True(Host.Level > 0f);
            Host.Frames(0.5f);
            Assert.Equal(0f, Host.Level);
        }

        [Fact]
        public void MasterSwitchOffDropsEverythingAndStopsTriggers()
        {
            Host.Hit(10f);
            Host.Frames(0.3f);
            Host.Set(false, "Enabled (Master)");
            // One frame after the master switch goes off, the level is zero and the volume is back
            // at 1, with no fade.
            Host.Frames(1f / 60f);
            Assert.Equal(0f, Host.Level);
            Assert.Equal(1f, AudioListener.volume);

            // With the switch still off, neither a hit nor a near miss raises the level.
            Host.Hit(10f);
            Host.Fire(Host.Shooter(1f, 20f));
            Host.Frames(0.3f);
            Assert.Equal(0f, Host.Level);
        }

        // ===== OVERLAY =====

        [Fact]
        public void OverlayDarkensTheViewUnderTheHead()
        {
            // At rest the overlay already exists under the head, or Host.Overlay would throw here,
            // but it is inactive.
            Assert.False(Host.Overlay.gameObject.activeSelf);
            Host.Hit(10f);
            Host.Frames(0.3f);
            var overlay = Host.Overlay;
            Assert.True(overlay.gameObject.activeSelf);
            Assert.Same(Player.Head, overlay.parent);
            Assert.Equal(0.15f, overlay.localPosition.z);
            // At full level the vignette reaches alpha 0.95 and the flat layer 0.35, which is why
            // Host.Level divides by 0.95.
            Assert.Equal(0.95f, Host.Image("Vignette").color.a, 0.01f);
            Assert.Equal(0.35f, Host.Image("Flat").color.a, 0.01f);

            var texture = Host.Image("Vignette").sprite.texture;
            // The vignette texture is clear at (32, 32) and opaque at the corner (0, 0); the stub
            // throws on pixels outside the texture, so the texture is at least 33 pixels square.
            Assert.Equal(0f, texture.GetPixel(32, 32).a);
            Assert.Equal(1f, texture.GetPixel(0, 0).a, 0.001f);
        }

        [Fact]
        public void EachVisualSwitchTurnsOffItsOwnImage()
        {
            Host.Set(false, "Visual Effects", "Vignette (edge darkening)");
            Host.Hit(10f);
            Host.Frames(0.3f);
            // Each image follows only its own switch: the vignette drops to 0 while the flat layer
            // keeps its 0.35.
            Assert.Equal(0f, Host.Image("Vignette").color.a);
            Assert.Equal(0.35f, Host.Image("Flat").color.a, 0.01f);

            Host.Set(true, "Visual Effects", "Vignette (edge darkening)");
            Host.Set(false, "Visual Effects", "Flat Darkening (full screen)");
            Host.Frames(1f / 60f);
            Assert.Equal(0.95f, Host.Image("Vignette").color.a, 0.01f);
            Assert.Equal(0f, Host.Image("Flat").color.a);

            Host.Set(false, "Visual Effects", "Vignette (edge darkening)");
            Host.Frames(1f / 60f);
            // With both images switched off the overlay is deactivated, though about 0.33 s in the
            // level is still within its 0.35 s hold.
            Assert.False(Host.Overlay.gameObject.activeSelf);
        }

        // ===== SOUND =====

        [Fact]
        public void SoundIsMuffledAndQuietedThenRestored()
        {
            // The filter exists on the head at rest, or this would throw, but it is disabled.
            Assert.False(Host.Lowpass.enabled);
            Host.Hit(10f);
            Host.Frames(0.3f);
            Assert.True(Host.Lowpass.enabled);
            // At full level the cutoff is expected near 900 to 930 Hz and the volume at 0.55 times
            // the 1.0 set by Reset.
            Assert.InRange(Host.Lowpass.cutoffFrequency, 900f, 930f);
            Assert.Equal(0.55f, AudioListener.volume, 0.01f);

            // 4 s covers the 0.35 s hold and the recovery, after which the filter is disabled and
            // the volume is exactly 1 again.
            Host.Frames(4f);
            Assert.False(Host.Lowpass.enabled);
            Assert.Equal(1f, AudioListener.volume);
        }

        [Fact]
        public void EachSoundSwitchWorksOnItsOwn()
        {
            // Muffling and volume reduction each follow only their own switch, checked one way and
            // then the other.
            Host.Set(false, "Audio Effects", "Muffling (low-pass)");
            Host.Hit(10f);
            Host.Frames(0.3f);
            Assert.False(Host.Lowpass.enabled);
            Assert.Equal(0.55f, AudioListener.volume, 0.01f);

            Host.Set(true, "Audio Effects", "Muffling (low-pass)");
            Host.Set(false, "Audio Effects", "Volume Reduction");
            Host.Frames(1f / 60f);
            Assert.True(Host.Lowpass.enabled);
            Assert.Equal(1f, AudioListener.volume);
        }

        // ===== MENU =====

        [Fact]
        public void MenuChangesAreSavedAndReadBackAtTheNextStart()
        {
            // Reset relies on every BoolElement here and on the subpages defaulting to on, except
            // Debug Logging.
            Assert.Equal(new[] { "Enabled (Master)", "Visual Effects", "Audio Effects", "Triggers", "Intensity", "Debug Logging" },
                Host.Menu.Elements.Select(e => e.Name));
            Host.Set(false, "Visual Effects", "Vignette (edge darkening)");
            Host.Element<FloatElement>("Intensity").Increase();
            // Each menu press is expected to reach the file at once, with no Save call from the
            // test.
            var saved = File.ReadAllText("UserData/MelonPreferences.cfg");
            Assert.Contains("Vignette = false", saved);
            Assert.Contains("Intensity = 1.1", saved);

            // Without this the second mod's patches would be added on top of the first mod's; from
            // here on Host.Mod is the new mod for every later test.
            Host.Mod.HarmonyInstance.UnpatchAll(Host.Mod.HarmonyInstance.Id);  // the new start patches again
            Host.Mod = Host.Start();
            // The new start reads the saved file back, and Host.Menu finds the new mod's page
            // because it takes the last one named Suppression.
            Assert.False(Host.Element<BoolElement>("Visual Effects", "Vignette (edge darkening)").Value);
            Assert.Equal(1.1f, Host.Element<FloatElement>("Intensity").Value, 0.001f);
        }

        // ===== SCENE CHANGE =====

        [Fact]
        public void SceneChangeRestoresVolumeClearsLevelAndRebuildsOverlay()
        {
            Host.Mod.OnSceneWasLoaded(2, "Quiet");
            AudioListener.volume = 0.8f;
            Host.Frames(1.1f);  // the listener is looked for again within a second, and its volume captured
            var overlay = Host.Overlay;
            Host.Hit(10f);
            Host.Frames(0.3f);
            // Suppression scales the volume captured in this scene: 0.8 * 0.55 = 0.44.
            Assert.Equal(0.8f * 0.55f, AudioListener.volume, 0.01f);

            Host.Mod.OnSceneWasLoaded(3, "Next");
            // Loading the next scene puts the captured 0.8 back at once, before any frame runs.
            Assert.Equal(0.8f, AudioListener.volume);
            Host.Frames(1f / 60f);
            Assert.Equal(0f, Host.Level);
            // The stub's Find returns the newest child of that name, so a rebuilt overlay shows up
            // as a different object.
            Assert.NotSame(overlay, Host.Overlay);
        }

        // ===== DEBUG LOGGING =====

        [Fact]
        public void NearMissIsLoggedOnlyWithDebugLogging()
        {
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Host.Fire(Host.Shooter(1f, 20f));
            Host.Set(true, "Debug Logging");
            Host.Fire(Host.Shooter(1f, 20f));
            // Restored before the asserts, so a failure does not leave the shared console
            // redirected.
            Console.SetOut(console);
            // The first bullet flies with Debug Logging off, which Reset sets, so exactly one NEAR
            // MISS line is expected; 0.57 is the 0.569 of a 1 m miss, rounded.
            Assert.Single(Regex.Matches(log.ToString(), "NEAR MISS"));
            Assert.Contains("Passed 1.00m from head. Added 0.57 suppression.", log.ToString());
            Assert.Contains("Remote bullet spawned", log.ToString());
        }
    }

    // The host's part for the tests: one Core started from its MelonInfo attribute, one rig, frames at 60 per second
    internal static class Host
    {
        /// <summary>
        /// Reassigned by the menu test, whose new mod then serves every later test.
        /// </summary>
        public static MelonMod Mod;

        static Host()
        {
            // Deleting the file first makes the first start read defaults and not a previous run's
            // saved values.
            if (File.Exists("UserData/MelonPreferences.cfg")) File.Delete("UserData/MelonPreferences.cfg");
            // The mod starts before the rig exists; the first call it gets with a rig in place is
            // the OnSceneWasLoaded in Reset, which runs before the first test.
            Mod = Start();
            var rig = new GameObject("RigManager").AddComponent<RigManager>();
            Player.RigManager = rig;
            Player.Head = Make("Head", rig.transform, new Vector3(0f, 1.7f, 0f));
            Player.Head.gameObject.AddComponent<Camera>();
            Player.Head.gameObject.AddComponent<AudioListener>();
            Player.LeftHand = Make("LeftHand", rig.transform, new Vector3(-0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
            Player.RightHand = Make("RightHand", rig.transform, new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<Hand>();
        }

        public static MelonMod Start()
        {
            // Found as the loader finds it: the assembly's MelonInfo attribute names the class to
            // create.
            var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            return mod;
        }

        // A new scene at full volume, every setting back to its default through the menu, and the level at rest
        public static void Reset()
        {
            Mod.OnSceneWasLoaded(1, "Test");
            // Set after the scene load, so whatever volume that load restores, each test starts at
            // 1.
            AudioListener.volume = 1f;
            // Bools on the page and on all its subpages go to true, except Debug Logging, which
            // goes to false; Toggle runs only where the value differs, so each change goes through
            // the mod's callback.
            foreach (var b in Bools(Menu)) if (b.Value != (b.Name != "Debug Logging")) b.Toggle();
            // Intensity moves in 0.1 steps, so the loops stop inside the 0.95 to 1.05 band around
            // 1.0 and never compare floats for equality.
            var intensity = Element<FloatElement>("Intensity");
            while (intensity.Value > 1.05f) intensity.Decrease();
            while (intensity.Value < 0.95f) intensity.Increase();
            // 4 s outlasts the hold and recovery of anything the previous test left, so each test
            // starts at level zero.
            Frames(4f);
        }

        public static void Frames(float seconds)
        {
            // Rounding makes 0.3 s exactly 18 frames and 1/60 s exactly one frame, each with a
            // fixed deltaTime of 1/60 s.
            for (int i = 0; i < (int)Math.Round(seconds * 60f); i++)
            {
                Time.deltaTime = 1f / 60f;
                Mod.OnUpdate();
            }
        }

        public static Transform Make(string name, Transform parent, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = position;
            return t;
        }

        // A muzzle `along` metres ahead of the head and `miss` metres to its side, firing back past it
        public static Transform Shooter(float miss, float along, float height = 1.7f)
        {
            // With no parent, nothing ties the muzzle to the rig, hand or gun.
            var muzzle = Make("Muzzle", null, new Vector3(miss, height, along));
            // Shooter(1, 20) gives a muzzle at (1, 1.7, 20) firing along -z, so the bullet passes
            // the head at (0, 1.7, 0) 1 m to its side.
            muzzle.forward = new Vector3(0f, 0f, -1f);
            return muzzle;
        }

        public static void Fire(Transform muzzle, Rigidbody emitter = null, TriggerRefProxy proxy = null) =>
            new GameObject("Bullet").AddComponent<Projectile>().SetBulletObject(muzzle, emitter, proxy);

        /// <summary>
        /// Each hit goes through a new Player_Health object that is not under the rig.
        /// </summary>
        public static void Hit(float damage) => new GameObject("PlayerHealth").AddComponent<Player_Health>().TakeDamage(damage);

        public static Transform Overlay => Player.Head.Find("SuppressionOverlay");
        public static Image Image(string name) => Overlay.Find(name).gameObject.GetComponent<Image>();
        /// <summary>
        /// 0.95 is the vignette's alpha at full level, so Level runs from 0 to 1.
        /// </summary>
        public static float Level => Image("Vignette").color.a / 0.95f;
        public static AudioLowPassFilter Lowpass => Player.Head.gameObject.GetComponent<AudioLowPassFilter>();

        /// <summary>
        /// Page.Root is static and every start adds another Suppression page, so the last one
        /// belongs to the current mod.
        /// </summary>
        public static Page Menu => (Page)Page.Root.Elements.Last(e => e.Name == "Suppression");

        public static T Element<T>(params string[] path) where T : Element
        {
            Element e = Menu;
            // Every name but the last must lead to a Page; a missing name makes First throw, and a
            // wrong T makes the cast throw.
            foreach (var name in path) e = ((Page)e).Elements.First(x => x.Name == name);
            return (T)e;
        }

        public static void Set(bool value, params string[] path)
        {
            var b = Element<BoolElement>(path);
            // Toggle flips the value and calls back, so it is pressed only when the value has to
            // change.
            if (b.Value != value) b.Toggle();
        }

        private static IEnumerable<BoolElement> Bools(Page page) =>
            page.Elements.OfType<BoolElement>().Concat(page.Elements.OfType<Page>().SelectMany(Bools));
    }
}
