/*
 * Drives the valkyrie cart courier through a running world on the host. A whistle blown beside a
 * cart holding the fee sends the cart off, and the host keeps its cargo as a record ZDO with
 * player id, state and packed items; a later whistle drops cart and items at the player. Other
 * tests cover settings, status on spawn, raids, the easter egg, storm and music overrides, records
 * across a restart, the cart owner's late answer, refusals, and a client fed by a server peer.
 * CleanUp runs before each test, and each test puts back the settings, managers and objects it
 * changes in its finally block.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GC.Server.Courier;
using GC.Shared;
using UnityEngine;
using Xunit;

namespace GC.Tests
{
    public class CourierTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts after World.Start and
        /// CleanUp.
        /// </summary>
        public CourierTests()
        {
            World.Start();
            CleanUp();
        }

        static Player Me => Player.m_localPlayer;

        // No cargo records, no carts, no show left running, the session fresh, the player at the start with nothing in hand.
        static void CleanUp()
        {
            // Every ZDO with Store.PrefabHash counts as a cargo record; removing them all lets
            // tests rely on Records().Single().
            foreach (ZDO zdo in Records()) ZDOMan.instance.DestroyZDO(zdo);
            Object.Destroy(Show.Runner().gameObject);
            foreach (Transform cart in Object.FindObjectsOfType<Transform>().Where(t => t.name == "Cart(Clone)")) Object.Destroy(cart.gameObject);
            Me.UnequipAllItems();
            Me.GetInventory().m_inventory.Clear();
            Me.transform.position = Vector3.zero;
            Me.SetHealth(Me.GetMaxHealth());
            GameHost.Messages.Clear();
            Game.instance.Start();
            World.Frames();
        }

        /// <summary>
        /// All ZDOs that ZDOMan knows are scanned, so the result includes records from before a
        /// reconnect.
        /// </summary>
        static ZDO[] Records() => ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Store.PrefabHash).ToArray();

        // A cart beside the player holding the fee and five wood.
        static Vagon Cart()
        {
            // The cart stands at x 1, beside the player that CleanUp puts at the origin; 20
            // LoxMeat and 1 YmirRemains match the fee named in the refusal message, and the wood
            // is the cargo.
            Vagon cart = Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), new Vector3(1f, 0f, 0f), Quaternion.identity).GetComponent<Vagon>();
            Inventory load = cart.m_container.GetInventory();
            load.AddItem(ZNetScene.instance.GetPrefab("LoxMeat"), 20);
            load.AddItem(ZNetScene.instance.GetPrefab("YmirRemains"), 1);
            load.AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
            return cart;
        }

        // Cargo in the air for the player, as the host keeps it: five wood; the player asks for it once its query pause is over.
        static ZDO Carried()
        {
            var items = new ZPackage();
            // The 6 by 3 size matches the 6 and 3 given to Store.Put and the size used to unpack
            // cargo in the tests.
            var load = new Inventory("load", null, 6, 3);
            load.AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
            load.Save(items);
            ZDO record = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 10f, items.GetArray(), Vector3.one);
            // SetState moves the record to Carried, so the next whistle calls the cart down
            // instead of sending one.
            Store.SetState(record, CargoState.Carried);
            // Time runs on for 4.1 s in 0.1 s steps, so the pause is over when Query asks for the
            // state.
            Engine.Run(4.1f, 0.1f);
            Transport.Query();
            return record;
        }

        // The Valkyrie whistle in hand.
        static ItemDrop.ItemData Hold()
        {
            // An item already in hand is returned as it is, so repeated Blow calls within one test
            // don't add a second whistle; CleanUp empties the hands before each test.
            if (Me.GetRightItem() != null) return Me.GetRightItem();
            GameObject prefab = ObjectDB.instance.GetItemPrefab("GC_Whistle_Valkyrie");
            // A copy of the prefab's item data, linked back to its prefab through m_dropPrefab,
            // goes into slot 0,0 and is equipped.
            ItemDrop.ItemData whistle = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            whistle.m_dropPrefab = prefab;
            Me.GetInventory().AddItem(whistle, new Vector2i(0, 0));
            Me.EquipItem(whistle);
            return whistle;
        }

        // The whistle blown with the attack button once its pause is over.
        static void Blow()
        {
            Hold();
            // Each Blow advances time by 5.1 s before the attack press, so the timings in the
            // tests below count from after this wait.
            Engine.Run(5.1f, 0.1f);
            Me.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
        }


        /// <summary>
        /// The state is stored as an int under gc_courier_state, which is why assertions compare
        /// with (int)CargoState values.
        /// </summary>
        static int State(ZDO record) => record.GetInt("gc_courier_state");
        static string Said => GameHost.LastMessage;

        [Fact]
        public void SettingsShowInTheMenuAndEnabledSwitchesTheWhistleRecipe()
        {
            Assert.IsType<GC.Server.ModWalkuerenTransport.Plugin>(Chainloader.PluginInfos["sollavex.gc.walkuerentransport"].Instance);
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "GC_Whistle_Valkyrie");
            try
            {
                Ui.Open();
                foreach (string row in new[] { "Valkyrie transport", "Lox meat fee", "Ymir flesh fee", "Raid after pickup", "Easter egg" })
                    Assert.NotNull(Ui.Row(row));
                Assert.True(recipe.m_enabled);
                // No frame passes between setting the entry and the assertion, so the recipe
                // follows the entry as soon as it is set.
                Transport.Enabled.Value = false;
                Assert.False(recipe.m_enabled);
            }
            finally
            {
                Transport.Enabled.Value = true;
                Ui.Close();
            }
        }

        [Fact]
        public void WhistleAtACartSendsItAndTheHostKeepsTheCargo()
        {
            Vagon cart = Cart();
            Blow();
            World.Frames();
            // The comparison uses Unity's equality, which is true once the cart object has been
            // destroyed.
            Assert.True(cart == null);
            ZDO record = Records().Single();
            Assert.Equal(Me.GetPlayerID(), record.GetLong("gc_courier_player"));
            Assert.Equal((int)CargoState.Waiting, State(record));
            var packed = new Inventory("packed", null, 6, 3);
            // The cargo bytes are unpacked into a 6 by 3 inventory; only wood is in it, so the fee
            // is not part of the cargo.
            packed.Load(new ZPackage(record.GetByteArray("gc_courier_items")));
            Assert.Equal(new[] { "$item_wood" }, packed.GetAllItems().Select(i => i.m_shared.m_name));
            // The player's own state is already Waiting without a Query.
            Assert.Equal(CargoState.Waiting, Transport.MyState);
        }

        [Fact]
        public void CallShowsTheStormAndTheValkyrieCarriesTheCartOff()
        {
            // With no raid after pickup, the record goes straight to Carried.
            Transport.RaidAfter.Value = false;
            try
            {
                Cart();
                Blow();
                Assert.NotNull(GameObject.Find("Cart(Clone)"));
                // Counting from the blow, the glow is there by 3.2 s and the valkyrie by 15.2 s;
                // by 35.2 s it is gone and the record is Carried.
                Engine.Run(3.2f, 0.1f);
                Assert.NotNull(GameObject.Find("GC_CourierGlow"));
                Engine.Run(12f, 0.1f);
                Assert.NotNull(GameObject.Find("Valkyrie(Clone)"));
                Engine.Run(20f, 0.1f);
                Assert.Null(GameObject.Find("Valkyrie(Clone)"));
                Assert.Equal((int)CargoState.Carried, State(Records().Single()));
                Assert.Equal("The valkyrie has your cart. Whistle to call it to you.", Said);
            }
            finally { Transport.RaidAfter.Value = true; }
        }

        [Fact]
        public void NextWhistleDropsTheCartAndItsItemsAtThePlayer()
        {
            // Far from the ground other tests leave behind.
            var here = new Vector3(1000f, 0f, 0f);
            Me.transform.position = here;
            ZDO record = Carried();
            // A greydwarf stands 0.5 m beside the drop point.
            Character below = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), here + Vector3.right * 0.5f, Quaternion.identity).GetComponent<Character>();
            try
            {
                Blow();
                // The player moves 20 m away before the drop, yet the wood lands within 3 m of
                // here, so the drop uses the place where the whistle was blown.
                Me.transform.position = here + Vector3.right * 20f;
                Engine.Run(8f, 0.05f);
                Assert.Equal(5, Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_wood" && Vector3.Distance(d.transform.position, here) < 3f).Sum(d => d.m_itemData.m_stack));
                // The greydwarf ends with 10 health: 40 less 30 taken at the drop.
                Assert.Equal(40f - 30f, below.GetHealth());
                Assert.Equal((int)CargoState.Delivered, State(record));
                Assert.Equal(CargoState.None, Transport.MyState);
            }
            finally
            {
                foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>()) Object.Destroy(drop.gameObject);
                Object.Destroy(below.gameObject);
            }
        }
        [Fact]
        public void StatusIsAskedOnSpawnAndShownWithTheWhistle()
        {
            Carried();
            // Game.Start sets the known state back to None; OnSpawned asks the host again, and on
            // the host the answer is in without any frame.
            Game.instance.Start();
            Assert.Equal(CargoState.None, Transport.MyState);
            Me.OnSpawned();
            Assert.Equal(CargoState.Carried, Transport.MyState);
            Assert.True(GcHooks.IsCourierOn());
            Assert.Equal("Your cart is in the air. Whistle to call it.", GcHooks.CourierTooltip());
            // A Hud is created only when none exists, and only that one is destroyed afterwards.
            Hud hud = Hud.instance != null ? null : new GameObject("Hud").AddComponent<Hud>();
            try
            {
                ItemDrop.ItemData whistle = Hold();
                // Taking the whistle in hand shows the status top left.
                Assert.Equal((MessageHud.MessageType.TopLeft, "Your cart is in the air. Whistle to call it."), GameHost.Messages.Last());
                string tip = ItemDrop.ItemData.GetTooltip(whistle, 1, false, 0f);
                Assert.Contains("Blow it next to a cart holding 20 raw lox meat and 1 Ymir flesh", tip);
                // The description token is replaced by its text rather than shown raw.
                Assert.DoesNotContain("$gc_whistle_valkyrie_desc", tip);
            }
            finally { if (hud != null) Object.Destroy(hud.gameObject); }
        }

        [Fact]
        public void ARaidStartsAtThePickedUpCartAndFreesItWhenOver()
        {
            var events = new GameObject("Events").AddComponent<RandEventSystem>();
            MusicMan music = new GameObject("Music").AddComponent<MusicMan>();
            // The raid event is cut to 5 s so it ends within the test.
            events.GetEvent("army_eikthyr").m_duration = 5f;
            try
            {
                Cart();
                Blow();
                // 35 s after the blow the pickup is done, as in the storm test; while the raid
                // runs the record is Locked and the battle music plays.
                Engine.Run(35f, 0.1f);
                ZDO record = Records().Single();
                Assert.Equal((int)CargoState.Locked, State(record));
                Assert.Equal("army_eikthyr", events.GetCurrentRandomEvent().m_name);
                Assert.Equal("gc_music_battle", events.GetMusicOverride());
                // 8 s more outlasts the 5 s event, and the record goes back to Carried with the
                // raid-over message.
                Engine.Run(8f, 0.1f);
                Assert.Equal((int)CargoState.Carried, State(record));
                Assert.Equal("The raid is over. Whistle to call your cart.", Said);
            }
            finally
            {
                Object.Destroy(events.gameObject);
                Object.Destroy(music.gameObject);
            }
        }

        [Fact]
        public void ARaidWaitingBehindAnotherEventTooLongIsDropped()
        {
            var events = new GameObject("Events").AddComponent<RandEventSystem>();
            try
            {
                // A forest troll event lasting 10000 s holds the event slot, so the courier raid
                // has to wait.
                events.SetRandomEvent(events.GetEvent("foresttrolls"), new Vector3(500f, 0f, 0f));
                events.GetCurrentRandomEvent().m_duration = 10000f;
                Cart();
                Blow();
                Engine.Run(40f, 0.5f);
                ZDO record = Records().Single();
                Assert.Equal((int)CargoState.Locked, State(record));
                // During the next 600 s the waiting raid is dropped; the record becomes Carried
                // with the plain pickup message, not the raid-over one.
                Engine.Run(600f, 1f);
                Assert.Equal((int)CargoState.Carried, State(record));
                Assert.Equal("The valkyrie has your cart. Whistle to call it to you.", Said);
            }
            finally { Object.Destroy(events.gameObject); }
        }

        [Fact]
        public void RaidHensComeWithTheirEventAndPeckOnlyPlayers()
        {
            var events = new GameObject("Events").AddComponent<RandEventSystem>();
            Humanoid hen = Object.Instantiate(ZNetScene.instance.GetPrefab("GC_RaidHen"), Vector3.right, Quaternion.identity).GetComponent<Humanoid>();
            Humanoid boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Vector3.left, Quaternion.identity).GetComponent<Humanoid>();
            try
            {
                // The hen raid spawns the raid hen and nothing else.
                Assert.Same(ZNetScene.instance.GetPrefab("GC_RaidHen"), events.GetEvent("gc_hen_raid").m_spawn.Single().m_prefab);
                Assert.Equal(boar.m_defaultItems, hen.m_defaultItems);
                // The boar is tamed; the hen treats only the player as an enemy, and the boar does
                // not treat the hen as one.
                boar.SetTamed(true);
                Assert.True(BaseAI.IsEnemy(hen, Me));
                Assert.False(BaseAI.IsEnemy(hen, boar));
                Assert.False(BaseAI.IsEnemy(boar, hen));
                var beak = new ItemDrop.ItemData();
                beak.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                beak.m_shared.m_damages.m_slash = 5f;
                hen.GetInventory().AddItem(beak, new Vector2i(0, 0));
                hen.EquipItem(beak);
                // The beak's 5 slash costs the player exactly 5 health; an attack on the tamed
                // boar is refused.
                Assert.True(hen.StartAttack(Me, false));
                Assert.Equal(Me.GetMaxHealth() - 5f, Me.GetHealth());
                Assert.False(hen.StartAttack(boar, false));
            }
            finally
            {
                Object.Destroy(events.gameObject);
                Object.Destroy(hen.gameObject);
                Object.Destroy(boar.gameObject);
            }
        }

        [Fact]
        public void EasterEggCallEndsInAGuardFightAndTheSeagull()
        {
            Transport.EasterEgg.Value = true;
            Transport.RaidAfter.Value = false;
            var env = new GameObject("Env").AddComponent<EnvMan>();
            Character[] guards = new Character[0];
            try
            {
                Cart();
                Blow();
                // The guards appear after 47 s; the host sees them at its next look.
                Engine.Run(51f, 0.1f);
                // Guards.Is picks out the courier guards among all characters; there are three of
                // them.
                guards = Object.FindObjectsOfType<Character>().Where(Guards.Is).ToArray();
                Assert.Equal(3, guards.Length);
                Character elite = guards.Single(g => g.name.StartsWith("Greydwarf_Elite"));
                Assert.Equal(3, elite.GetLevel());
                Assert.True(elite.IsBoss() && elite.m_dontHideBossHud);
                Assert.Equal(2.6f, elite.transform.localScale.x, 3);
                // The expected maximum health works out to 360.
                Assert.Equal(60f * 3 * 2, elite.GetMaxHealth());
                Assert.Equal("GDKing", env.GetEnvironmentOverride());
                var hit = new HitData();
                hit.m_damage.m_blunt = 5f;
                hit.SetAttacker(elite);
                Me.Damage(hit);
                // The elite's 5 blunt costs the player 10 health, twice the hit.
                Assert.Equal(Me.GetMaxHealth() - 10f, Me.GetHealth());
                foreach (Character guard in guards)
                {
                    var blow = new HitData();
                    blow.m_damage.m_blunt = 10000f;
                    // 10000 blunt kills each guard outright.
                    guard.ApplyDamage(blow, false, false);
                }
                // A ZDO keeps the ragdoll scale at 2.6, the elite's size.
                Assert.Contains(ZDOMan.instance.m_objectsByID.Values, z => z.GetFloat(Guards.RagdollScaleHash) == 2.6f);
                Engine.Run(10f, 0.1f);
                // The whole message list is searched because later messages may follow the gull's.
                Assert.Contains(GameHost.Messages, m => m.Text == "The guards have fallen. Here comes... a gull.");
                Assert.NotNull(GameObject.Find("Seagal(Clone)"));
            }
            finally
            {
                Transport.EasterEgg.Value = false;
                Transport.RaidAfter.Value = true;
                Object.Destroy(env.gameObject);
                // Guards already destroyed compare equal to null under Unity's equality and are
                // skipped.
                foreach (Character guard in guards) if (guard != null) Object.Destroy(guard.gameObject);
            }
        }

        [Fact]
        public void TheCallsSkyAndThePickupsMusicHoldForTheShow()
        {
            var env = new GameObject("Env").AddComponent<EnvMan>();
            var events = new GameObject("Events").AddComponent<RandEventSystem>();
            MusicMan music = new GameObject("Music").AddComponent<MusicMan>();
            Transport.RaidAfter.Value = false;
            try
            {
                Cart();
                Blow();
                // The storm sky is set right after the blow; while the player's intro runs it is
                // held back and the override reads null.
                Assert.Equal("GC_CourierStorm", env.GetEnvironmentOverride());
                Me.m_intro = true;
                Assert.Null(env.GetEnvironmentOverride());
                Me.m_intro = false;
                Engine.Run(8f, 0.1f);
                Assert.Null(env.GetEnvironmentOverride());
                // 8 s later the sky is back to normal and the valkyrie music holds; 30 s after
                // that the music override is gone.
                Assert.Equal("gc_music_valkyrie", events.GetMusicOverride());
                Engine.Run(30f, 0.5f);
                Assert.Null(events.GetMusicOverride());
            }
            finally
            {
                Me.m_intro = false;
                Transport.RaidAfter.Value = true;
                Object.Destroy(env.gameObject);
                Object.Destroy(events.gameObject);
                Object.Destroy(music.gameObject);
            }
        }

        [Fact]
        public void GameStartUnpacksTheSoundsAndRegistersTheMusic()
        {
            MusicMan music = new GameObject("Music").AddComponent<MusicMan>();
            try
            {
                Game.instance.Start();
                World.Frames(12);
                // Starting the game unpacks nine .ogg files into GC_Server/sounds under the
                // BepInEx cache path.
                Assert.Equal(9, Directory.GetFiles(Path.Combine(Paths.CachePath, "GC_Server", "sounds"), "*.ogg").Length);
                foreach (string name in new[] { "gc_music_valkyrie", "gc_music_battle", "gc_music_easter" })
                    Assert.Equal(1f, music.m_musicHashes[name.GetStableHashCode()].m_clips[0].length, 2);
            }
            finally { Object.Destroy(music.gameObject); }
        }

        [Fact]
        public void CargoOutlastsARestartAndDeliveredCargoGoesAfterAWeek()
        {
            ZDO waiting = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 0f, new byte[0], Vector3.one);
            ZDO locked = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 0f, new byte[0], Vector3.one);
            Store.SetState(locked, CargoState.Locked);
            ZDO old = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 0f, new byte[0], Vector3.one);
            Store.MarkDelivered(old);
            // The delivery time is stored in ticks, here 8 days back, so it is older than a week.
            old.Set("gc_courier_delivered_time", System.DateTime.UtcNow.AddDays(-8).Ticks);
            ZDO recent = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 0f, new byte[0], Vector3.one);
            Store.MarkDelivered(recent);
            // Reconnecting as host makes the records be read again as after a restart.
            GameHost.Reconnect(true);
            Transport.Query();
            // Records left Waiting or Locked come back as Carried; a delivery older than a week is
            // removed, and a recent one is kept.
            Assert.Equal(CargoState.Carried, Transport.MyState);
            Assert.Equal((int)CargoState.Carried, State(waiting));
            Assert.Equal((int)CargoState.Carried, State(locked));
            Assert.False(old.IsValid());
            Assert.True(recent.IsValid());
        }

        [Fact]
        public void TheCartOwnersAnswerCountsUntilTenMinutesAfterTheReservation()
        {
            ZNetPeer owner = GameHost.ConnectPeer("Owner");
            var empty = new ZPackage();
            new Inventory("empty", null, 6, 3).Save(empty);
            try
            {
                // The first pass answers after 666 s, past 600, so no record appears; the second
                // answers after 61 s and leaves one. Running the late pass first means the second
                // count of 1 also shows the first pass left nothing.
                foreach (float late in new[] { 61f + 605f, 61f })
                {
                    Vagon cart = Cart();
                    // The cart's ZDO is handed to the Owner peer, which then sends
                    // GC_Courier_Stored with player id, session id, cart id, position, rotation
                    // and a cargo of size 6, 3, 0f and empty inventory bytes.
                    cart.m_nview.GetZDO().SetOwner(GameHost.LocalPeer(owner).m_uid);
                    Blow();
                    Engine.Run(late, 1f);
                    var cargo = new ZPackage();
                    cargo.Write(6);
                    cargo.Write(3);
                    cargo.Write(0f);
                    cargo.Write(empty.GetArray());
                    World.SendFrom(owner, "GC_Courier_Stored", Me.GetPlayerID(), ZDOMan.GetSessionID(), cart.m_nview.GetZDO().m_uid, Vector3.one, Quaternion.identity, cargo);
                    Assert.Equal(late < 600f ? 1 : 0, Records().Length);
                    // The cart is destroyed after each pass, so the next pass blows at a fresh
                    // cart.
                    Object.Destroy(cart.gameObject);
                }
            }
            finally { GameHost.DisconnectPeer(owner); }
        }

        [Fact]
        public void TheWhistleRefusesWithoutFeeAtABusyOrLockedCartAndIndoors()
        {
            // The cart holds no fee, so the first blow is refused for that.
            Vagon cart = Object.Instantiate(ZNetScene.instance.GetPrefab("Cart"), Vector3.right, Quaternion.identity).GetComponent<Vagon>();
            try
            {
                Blow();
                Assert.Contains(GameHost.Messages, m => m.Text == "The cart must hold 20 raw lox meat and 1 Ymir flesh.");
                cart.m_container.GetInventory().AddItem(ZNetScene.instance.GetPrefab("LoxMeat"), 20);
                cart.m_container.GetInventory().AddItem(ZNetScene.instance.GetPrefab("YmirRemains"), 1);
                // Setting s_inUse to 1 marks the cart as in use; it is reset before the next case.
                cart.m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
                Blow();
                Assert.Contains(GameHost.Messages, m => m.Text == "Someone is using this cart.");
                cart.m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
                // A private container refuses the player, who did not build it.
                cart.m_container.m_privacy = Container.PrivacySetting.Private;
                Blow();
                Assert.Contains(GameHost.Messages, m => m.Text == "You have no access to this cart.");
                Carried();
                // At 5000 m up the game counts the player as being in an interior, so the call for
                // the carried cart is refused.
                Me.transform.position = Vector3.up * 5000f;
                Blow();
                Assert.Contains(GameHost.Messages, m => m.Text == "The valkyrie cannot reach you indoors. Step outside and whistle again.");
                // None of the refusals left a record marked Delivered.
                Assert.Empty(Records().Where(r => State(r) == (int)CargoState.Delivered));
            }
            finally { Object.Destroy(cart.gameObject); }
        }

        [Fact]
        public void OnAClientTheStateComesFromTheServerAndStaleCartsGo()
        {
            // Reconnect(false) makes the game a client; the connected peer then plays the server.
            GameHost.Reconnect(false);
            ZNetPeer server = GameHost.ConnectPeer();
            var asked = new System.Collections.Generic.List<string>();
            // The server side skips two longs of each routed call and records its method name, to
            // see what the client asked for.
            server.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => { pkg.ReadLong(); pkg.ReadLong(); asked.Add(pkg.ReadString()); });
            try
            {
                World.Frames(2);
                GameHost.DeliverMessages();
                Assert.Contains("GC_Courier_Query", asked);
                // The server's answer sets the client's state to Carried.
                World.SendFrom(server, "GC_Courier_State", (int)CargoState.Carried, 0);
                Assert.Equal(CargoState.Carried, Transport.MyState);
                // The call package holds two ids, the position Vector3.right, a rotation, a float,
                // a flag and an int; receiving it makes the cart appear on the client.
                var call = new ZPackage();
                call.Write(4711L);
                call.Write(0L);
                call.Write(Vector3.right);
                call.Write(Quaternion.identity);
                call.Write(0f);
                call.Write(false);
                call.Write(0);
                World.SendFrom(server, "GC_Courier_Call", call);
                Assert.NotNull(GameObject.Find("Cart(Clone)"));
                // After 601 s with no further word from the server, the cart is gone.
                Engine.Run(601f, 1f);
                Assert.Null(GameObject.Find("Cart(Clone)"));
            }
            finally
            {
                GameHost.DisconnectPeer(server);
                // Reconnecting as host puts the next tests back on a host.
                GameHost.Reconnect(true);
            }
        }
    }
}
