using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    public class UnlockTests
    {
        static BuildingModel Building(string kind, string name, string display = null, bool prefab = false)
        {
            BuildingModel b = kind switch
            {
                "Camp" => Game.Model<CampModel>(name),
                "GathererHut" => Game.Model<GathererHutModel>(name),
                "FishingHut" => Game.Model<FishingHutModel>(name),
                "Farm" => Game.Model<FarmModel>(name),
                _ => Game.Model<BuildingModel>(name),
            };
            b.displayName = new LocaText(display ?? name);
            if (prefab) b.prefab = new GameObject(name).AddComponent<Building>();
            if (name != "Homestead") b.category = "Industry";
            return b;
        }

        // J11: one read of the points fills the meta content (auto-unlocked names once, duplicates gone, the
        // low-tier camp out of the essential list again); loading adds Homestead to the game content and its
        // cache; a farm reports unlocked and a ruined camp stays locked; the shop hides the denied building,
        // the low-tier camp and Homestead even when the game unlocks them.
        [Fact]
        public void UnlocksFillTheContentListsAndTheShopHidesDeniedAndLowTierCamps()
        {
            Game.Load();
            var (main, content, games, shop) = (MainController.Instance.Settings, MetaStateService.Content, Serviceable.GameContentService, Serviceable.ConstructionService);
            var s = Game.Model<Settings>("Unlocks");
            var (farm, ruined, lowTier) = (Building("Farm", "Herb Farm"), Building("Camp", "Ruined Herbalist Camp"), Building("Camp", "Primitive Forager's Camp"));
            var homestead = Building("Plain", "Homestead");
            s.Buildings = new[] { farm, ruined, lowTier, homestead, Building("Plain", "Smelter") };
            try
            {
                MainController.Instance.Settings = s;
                MetaStateService.Content = new ContentState { buildings = { "Smelter", "Smelter" }, essentialBuildings = { "Smelter", "Primitive Forager's Camp", "Smelter" } };
                new MetaPerksService().GetBasePreparationPoints();
                new MetaPerksService().GetBasePreparationPoints();
                Assert.Equal(new[] { "Smelter", "Herb Farm", "Primitive Forager's Camp" }, MetaStateService.Content.buildings);
                Assert.Equal(new[] { "Smelter", "Herb Farm" }, MetaStateService.Content.essentialBuildings);

                var game = Serviceable.GameContentService = new GameContentService();
                game.OnLoading();
                Assert.Equal(new[] { "Smelter", "Herb Farm", "Primitive Forager's Camp", "Homestead" }, game.State.buildings);
                Assert.Contains("Homestead", Traverse.Create(game).Field("unlocked").GetValue<HashSet<string>>());
                Assert.True(game.IsUnlocked(farm));
                Assert.False(game.IsUnlocked(ruined));

                game.State.buildings.Add(ruined.Name);
                game.CacheProperties();
                var construction = Serviceable.ConstructionService = new ConstructionService();
                Assert.True(construction.ShouldShowInShop(farm));
                Assert.False(construction.ShouldShowInShop(ruined));
                Assert.False(construction.ShouldShowInShop(lowTier));
                Assert.False(construction.ShouldShowInShop(homestead));
            }
            finally
            {
                (MainController.Instance.Settings, MetaStateService.Content, Serviceable.GameContentService, Serviceable.ConstructionService) = (main, content, games, shop);
            }
        }

        // The unlock rule, for a building the game has not unlocked: gathering and farming types, planting and
        // "advanced" (with a prefab only) display names, the grass spawner, the Town Hall and Homestead are
        // unlocked; a denied name stays locked even on an unlocking type.
        [Theory]
        [InlineData("Camp", "Herbalist Camp", null, false, true)]
        [InlineData("GathererHut", "Forager Hut", null, false, true)]
        [InlineData("FishingHut", "Fishing Hut", null, false, true)]
        [InlineData("Farm", "Plantation", null, false, true)]
        [InlineData("Plain", "Tree Nursery", "Forester's Greenhouse", false, true)]
        [InlineData("Plain", "Clay Pit Plus", "Advanced Clay Pit", true, true)]
        [InlineData("Plain", "Clay Pit Plus", "Advanced Clay Pit", false, false)]
        [InlineData("Plain", "Biome Grass Spawner", null, false, true)]
        [InlineData("Plain", "{TownHall}", null, false, true)]
        [InlineData("Plain", "Homestead", null, false, true)]
        [InlineData("Camp", "Ruined Herbalist Camp", null, false, false)]
        [InlineData("Farm", "Plantation (no reward)", null, false, false)]
        [InlineData("Plain", "Smelter", null, false, false)]
        public void IsUnlockedFollowsTheAutoUnlockRule(string kind, string name, string display, bool prefab, bool unlocked)
        {
            Game.Load();
            var building = Building(kind, name == "{TownHall}" ? Plugin._fcTownHallName : name, display, prefab);
            var game = new GameContentService { State = new ContentState() };
            game.CacheProperties();
            Assert.Equal(unlocked, game.IsUnlocked(building));
        }

        // The shop rule for an unlocked building: a "(no reward)" one is hidden, any other keeps the game's answer.
        [Theory]
        [InlineData("Farm (no reward)", false)]
        [InlineData("Smelter", true)]
        public void ShopHidesNoRewardAndKeepsTheGamesAnswerForOthers(string name, bool shown)
        {
            Game.Load();
            var (games, shop) = (Serviceable.GameContentService, Serviceable.ConstructionService);
            var building = Building("Plain", name);
            try
            {
                var game = Serviceable.GameContentService = new GameContentService { State = new ContentState { buildings = { name } } };
                game.CacheProperties();
                Assert.Equal(shown, (Serviceable.ConstructionService = new ConstructionService()).ShouldShowInShop(building));
            }
            finally { (Serviceable.GameContentService, Serviceable.ConstructionService) = (games, shop); }
        }
    }
}
