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
        public CourierTests()
        {
            World.Start();
            CleanUp();
        }

        static Player Me => Player.m_localPlayer;

        // No cargo records, no show left running, the session fresh, the player at the start with nothing in hand.
        static void CleanUp()
        {
            foreach (ZDO zdo in Records()) ZDOMan.instance.DestroyZDO(zdo);
            Object.Destroy(Show.Runner().gameObject);
            Me.UnequipAllItems();
            Me.GetInventory().m_inventory.Clear();
            Me.transform.position = Vector3.zero;
            Me.SetHealth(Me.GetMaxHealth());
            Game.instance.Start();
            World.Frames();
        }

        static ZDO[] Records() => ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Store.PrefabHash).ToArray();

        // A cart beside the player holding the fee and five wood.
        static Vagon Cart()
        {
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
            var load = new Inventory("load", null, 6, 3);
            load.AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
            load.Save(items);
            ZDO record = Store.Put(Me.GetPlayerID(), "Stand-in", 6, 3, 10f, items.GetArray(), Vector3.one);
            Store.SetState(record, CargoState.Carried);
            Engine.Run(4.1f, 0.1f);
            Transport.Query();
            return record;
        }

        // The Valkyrie whistle in hand, blown with the attack button once its pause is over.
        static ItemDrop.ItemData Blow()
        {
            if (Me.GetRightItem() == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab("GC_Whistle_Valkyrie");
                ItemDrop.ItemData whistle = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                whistle.m_dropPrefab = prefab;
                Me.GetInventory().AddItem(whistle, new Vector2i(0, 0));
                Me.EquipItem(whistle);
            }
            Engine.Run(5.1f, 0.1f);
            Me.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false);
            return Me.GetRightItem();
        }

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
                foreach (string row in new[] { "courier", "courier_meat", "courier_ymir", "courier_raid", "courier_easter" })
                    Assert.NotNull(Ui.Row("gcsv_t_" + row + "_name"));
                Assert.True(recipe.m_enabled);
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
            Assert.True(cart == null);
            ZDO record = Records().Single();
            Assert.Equal(Me.GetPlayerID(), record.GetLong("gc_courier_player"));
            Assert.Equal((int)CargoState.Waiting, State(record));
            var packed = new Inventory("packed", null, 6, 3);
            packed.Load(new ZPackage(record.GetByteArray("gc_courier_items")));
            Assert.Equal(new[] { "$item_wood" }, packed.GetAllItems().Select(i => i.m_shared.m_name));
            Assert.Equal(CargoState.Waiting, Transport.MyState);
        }

        [Fact]
        public void CallShowsTheStormAndTheValkyrieCarriesTheCartOff()
        {
            Transport.RaidAfter.Value = false;
            try
            {
                Cart();
                Blow();
                Assert.NotNull(GameObject.Find("Cart(Clone)"));
                Engine.Run(3.2f, 0.1f);
                Assert.NotNull(GameObject.Find("GC_CourierGlow"));
                Engine.Run(12f, 0.1f);
                Assert.NotNull(GameObject.Find("Valkyrie(Clone)"));
                Engine.Run(20f, 0.1f);
                Assert.Null(GameObject.Find("Valkyrie(Clone)"));
                Assert.Equal((int)CargoState.Carried, State(Records().Single()));
                Assert.Equal("gccr_carried", Said);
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
            Character below = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), here + Vector3.right * 0.5f, Quaternion.identity).GetComponent<Character>();
            try
            {
                Blow();
                Me.transform.position = here + Vector3.right * 20f;
                Engine.Run(8f, 0.05f);
                Assert.Equal(5, Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_wood" && Vector3.Distance(d.transform.position, here) < 3f).Sum(d => d.m_itemData.m_stack));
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
    }
}
