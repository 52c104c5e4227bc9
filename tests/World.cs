using System;
using System.IO;
using System.Linq;
using System.Text;
using GC.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GC.Tests
{
    // The plug-ins patch the game once for the whole process, so the world is started once, as the example starts it.
    // Before the start it lays down what a player's folder would hold: an old settings file and own translations.
    public static class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "gc-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        static readonly StringBuilder log = new StringBuilder();
        static readonly object gate = new object();
        static bool started;

        public static string Config(string file) => Path.Combine(Root, "config", file);

        public static void Start()
        {
            lock (gate)
            {
                if (started) return;
                started = true;
                Directory.CreateDirectory(Path.Combine(Root, "config"));
                File.WriteAllText(Config("sollavex.gc_server.cfg"), "[13 - Boss Progression]\nPercentPerBoss = 7\nUnknown = 1\n");
                File.WriteAllText(Config("GC_Kern.English.yml"), "gck_test_greeting: \"Hello $1\"\ngck_test_english: only English\n");
                File.WriteAllText(Config("GC_Kern.German.yml"), "# eigene Texte\ngck_test_greeting: Hallo $1\n");
                File.WriteAllText(Config("GC_Server.English.yml"), "gccr_too_far: Walk up to the cart.\ngccr_cart_taken: Taken.\n");
                File.WriteAllText(Config("GC_WalkuerenTransport.English.yml"), "gccr_cart_taken: This cart is on its way.\n");
                ModSwitchTests.LayDown();
                // The glossary of an installed mod, there before any menu is built.
                DeepTip.Api.Register("test", "{\"gc.kern.menukey\": \"Taste\"}", "en");
                System.Console.SetOut(TextWriter.Synchronized(new Tee(System.Console.Out)));
                Host.Start(Root);
                ModSwitchTests.LoadPlugins();
            }
        }

        // Everything logged since the start.
        public static string Log { get { lock (log) return log.ToString(); } }

        // A routed RPC as the other side of a loopback connection sends it to this process.
        public static void SendFrom(ZNetPeer other, string method, params object[] args)
        {
            var pkg = new ZPackage();
            pkg.Write(GameHost.LocalPeer(other).m_uid);
            pkg.Write(ZDOMan.GetSessionID());
            pkg.Write(method);
            pkg.Write(RpcArgs.Pack(method, args));
            other.m_rpc.Invoke("RoutedRPC", pkg);
            GameHost.DeliverMessages();
        }

        // The console's cheat commands on or off, as devcommands switches them.
        public static void Cheats(bool on)
        {
            if (Terminal.m_cheat != on) GameHost.RunCommand("devcommands");
        }

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.Tick();
        }

        // The piece chosen on a held hammer and placed by the place press where the camera looks, on ground there. The ghost
        // stays at that point over the frames before the press. What was placed there, or null (the refusal is the last message).
        public static GameObject Build(string piece, Vector3 at)
        {
            Player me = Player.m_localPlayer;
            var ground = new GameObject("ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            ground.transform.position = at + Vector3.down * 0.5f;
            Transform cam = (GameCamera.instance ?? new GameObject("Camera").AddComponent<GameCamera>()).transform;
            ItemDrop.ItemData hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            me.GetInventory().AddItem(hammer);
            me.EquipItem(hammer);
            me.m_noPlacementCost = true;
            var before = UnityEngine.Object.FindObjectsOfType<Piece>().ToList();
            try
            {
                me.m_buildPieces.m_selected = ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>();
                me.transform.position = at + new Vector3(0f, 0f, -3f);
                cam.position = at + new Vector3(0f, 4f, -3f);
                cam.forward = at - cam.position;
                Frames(5);
                Assert.True(Vector3.Distance(at, me.m_placementGhost.transform.position) < 0.01f);
                Input.Press(KeyCode.Mouse0);
                Frames();
                Input.Release(KeyCode.Mouse0);
                GameObject placed = UnityEngine.Object.FindObjectsOfType<Piece>().Except(before).FirstOrDefault(p => p.gameObject != me.m_placementGhost)?.gameObject;
                Assert.True(placed == null || Vector3.Distance(at, placed.transform.position) < 0.01f);
                return placed;
            }
            finally
            {
                me.m_noPlacementCost = false;
                me.UnequipItem(hammer);
                me.GetInventory().RemoveItem(hammer);
                UnityEngine.Object.Destroy(ground);
            }
        }

        // Frames until the condition holds, at most max: for timers that run from wherever the test began.
        public static void Until(Func<bool> done, int max)
        {
            for (int i = 0; i < max && !done(); i++) Engine.Tick();
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (log) log.Append(value); }
            public override void Write(string value) { lock (log) log.Append(value); }
        }
    }
}
