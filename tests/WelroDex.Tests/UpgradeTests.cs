using System.Linq;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Buildings.UI.Rainpunk;
using Eremite.Model;
using Eremite.Services;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J12: upgrades and the rainpunk unlock cost nothing.
    public class UpgradeTests
    {
        Storage warehouse = new GameObject("Warehouse").AddComponent<Storage>();

        public UpgradeTests()
        {
            Game.Load();
            Serviceable.StateService ??= new StateService();
            Serviceable.StorageService = new StorageService { Main = warehouse };
            Serviceable.BuildingsService = new BuildingsService();
        }

        static HouseModel Shelter(string name)
        {
            var model = Game.Model<HouseModel>(name);
            model.levels = new[] { new BuildingLevelModel { requiredGoods = new[] { new Good("Planks", 5) }, options = 2 },
                                   new BuildingLevelModel { requiredGoods = new[] { new Good("Planks", 8) }, options = 2 } };
            return model;
        }

        static House House(HouseModel model, int level)
        {
            var house = new GameObject(model.name).AddComponent<House>();
            var state = (UpgradableBuildingState)house.CreateState();
            (state.id, state.level) = (Serviceable.StateService.GetUniqueId(), level);
            house.SetUp(model, state);
            Serviceable.BuildingsService.Houses[state.id] = house;
            return house;
        }

        // Too few planks: the house still upgrades, takes none, and every other house of its model below
        // max level gets the same upgrade and level; a house at max level, one already past the upgrade's
        // level and one of another model don't.
        // Its upgrades panel hides the goods row and the "no goods" text.
        [Fact]
        public void AHouseUpgradesFreeAndEveryOtherHouseOfItsModelFollows()
        {
            warehouse.Goods.Add("Planks", 3);
            var model = Shelter("Shelter");
            House first = House(model, 0), second = House(model, 0), top = House(model, 2), older = House(model, 1), other = House(Shelter("Big Shelter"), 0);
            Assert.True(first.CanUpgrade());
            Assert.True(first.AllGoodsAvailableFor(0));
            first.RemoveGoods(0, null);
            first.Upgrade(0, 1);
            Assert.Equal(3, warehouse.Goods.GetAmount("Planks"));
            Assert.Equal(new[] { 1, 1, 2, 1, 0 }, new[] { first, second, top, older, other }.Select(h => h.GetCurrentLevel()));
            Assert.True(second.UpgradableState.upgrades[0][1]);
            Assert.False(second.UpgradableState.upgrades[0][0]);
            Assert.False(other.UpgradableState.upgrades[0][1]);
            Assert.False(older.UpgradableState.upgrades[0][1]);

            var panel = new GameObject("Upgrades Panel").AddComponent<BuildingUpgradesPanel>();
            panel.Show(first);
            panel.SetUpGoods();
            Assert.False(Traverse.Create(panel).Field("goodsLayout").GetValue<Component>().gameObject.activeSelf);
            Assert.False(Traverse.Create(panel).Field("noGoodsText").GetValue<GameObject>().activeSelf);
        }

        // The unlock takes none of the 5 parts it costs 3 of, marks the workshop unlocked and tells the
        // blackboard; the unlock button shows no price.
        [Fact]
        public void RainpunkUnlocksFreeRaisesTheEventAndShowsNoPrice()
        {
            warehouse.Goods.Add("Parts", 5);
            var blackboard = new GameBlackboardService();
            Serviceable.GameBlackboardService = blackboard;
            Workshop raised = null;
            blackboard.OnRainpunkUnlocked.Subscribe(w => raised = w);
            var model = Game.Model<WorkshopModel>("Smelter");
            model.rainpunkPrice = new Good("Parts", 3);
            var workshop = new GameObject("Smelter").AddComponent<Workshop>();
            workshop.SetUp(model, workshop.CreateState());

            workshop.UnlockRainpunk();
            Assert.True(workshop.state.rainpunkUnlocked);
            Assert.Same(workshop, raised);
            Assert.Equal(5, warehouse.Goods.GetAmount("Parts"));

            var panel = new GameObject("Rainpunk Panel").AddComponent<BuildingRainpunkPanel>();
            (panel.workshop, panel.unlockCounter) = (workshop, new GameObject("Counter").AddComponent<TextMeshProUGUI>());
            panel.SetUpUnlockPrice();
            Assert.Equal("Unlock", panel.unlockCounter.text);
        }
    }
}
