/*
 * Tests the Town Hall building that the plugin derives from the Holy Temple template: its settings
 * entry, content pool, shop and unlock state, its window of race cards, and recruiting a villager
 * for Amber. The constructor snapshots the global settings and services, installs test doubles and
 * a 5-Amber warehouse, and resets the plugin's static flags. Dispose restores the snapshot and
 * destroys every object created. Each test first runs BuildingManager.Tick to create the Town
 * Hall, then opens a BuildingPanel and inspects the window it puts under the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATS_API.Buildings;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters.Villagers;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace WelroDex.Tests
{
    // J19: each test gets a Holy Temple template, three races (Lizards inactive), Amber with an icon, a
    // warehouse, villagers, a content service, an overlay canvas and a text in the game's font.
    public class TownHallTests : IDisposable
    {
        /// <summary>
        /// Reads Game.Settings on every access, so assignments go straight to the shared game
        /// settings.
        /// </summary>
        static Settings settings => Game.Settings;
        /// <summary>
        /// Holds the originals in the same order as the restore in Dispose, so the two tuples must
        /// stay in step.
        /// </summary>
        readonly (BuildingModel[], RaceModel[], GoodModel[], IStorageService, IVillagersService, GameContentService, ConstructionService) saved;
        readonly InstitutionModel temple = Game.Model<InstitutionModel>("Holy Temple");
        readonly RaceModel beaver = Race("Beaver", 1, true);
        readonly GoodModel amber = Game.Model<GoodModel>("[Valuable] Amber");
        readonly Storage warehouse = new GameObject("Main Warehouse").AddComponent<Storage>();
        readonly VillagersService villagers = new VillagersService();
        readonly GameContentService content = new GameContentService { State = new ContentState() };
        readonly Canvas canvas = new GameObject("HUD").AddComponent<Canvas>();
        readonly TextMeshProUGUI gameText = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        /// <summary>
        /// Collects every GameObject the test creates so that Dispose can destroy them all.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();

        public TownHallTests()
        {
            Game.Load();
            // The snapshot is taken before any setting or service is replaced.
            saved = (settings.Buildings, settings.Races, settings.Goods, Serviceable.StorageService, Serviceable.VillagersService, Serviceable.GameContentService, Serviceable.ConstructionService);
            temple.prefab = new GameObject("Holy Temple").AddComponent<Institution>();
            // The temple and Amber share one sprite, so the Same checks on icons compare against
            // this object.
            temple.icon = amber.icon = Sprite.Create(new Texture2D(2, 2), default, default, 100f);
            settings.Buildings = new BuildingModel[] { temple };
            settings.Races = new[] { Race("Human", 2, true), Race("Lizard", 0, false), beaver };
            settings.Goods = new[] { Game.Model<GoodModel>("[Mat Raw] Wood"), amber };
            // Five Amber at a price of 2 leaves 3 after one recruit; removing 4 leaves 1, which is
            // below the price.
            warehouse.Goods.Add(amber.Name, 5);
            (Serviceable.StorageService, Serviceable.VillagersService, Serviceable.GameContentService, Serviceable.ConstructionService) =
                (new StorageService { Main = warehouse }, villagers, content, new ConstructionService());
            gameText.font = Game.Model<TMP_FontAsset>("Game Font");
            // Clears the plugin's private static flags so each test's tick starts with nothing
            // applied and the pool not yet filled.
            Traverse.Create<Plugin>().Field("_fcLookApplied").SetValue(false);
            Traverse.Create<Plugin>().Field("_fcTownHallPoolDone").SetValue(false);
        }

        public void Dispose()
        {
            TownHallUI.Hide();
            (settings.Buildings, settings.Races, settings.Goods, Serviceable.StorageService, Serviceable.VillagersService, Serviceable.GameContentService, Serviceable.ConstructionService) = saved;
            // Villagers spawned by recruits are gathered here so they are destroyed too.
            made.AddRange(villagers.Races.Values.SelectMany(l => l).Select(v => v.gameObject));
            foreach (var c in new Component[] { warehouse, canvas, gameText, temple.prefab }) made.Add(c.gameObject);
            made.ForEach(UnityEngine.Object.Destroy);
        }

        /// <summary>
        /// Registers an English display text of the name plus "s", so "Beaver" shows as "Beavers"
        /// in the card header; order sorts the cards.
        /// </summary>
        static RaceModel Race(string name, int order, bool active)
        {
            var race = Game.Model<RaceModel>(name);
            race.displayName = new LocaText("Race_" + name);
            MB.Texts[(SystemLanguage.English, race.displayName.key)] = name + "s";
            (race.icon, race.order, race.isActive) = (Sprite.Create(new Texture2D(2, 2), default, default, 100f), order, active);
            return race;
        }

        /// <summary>
        /// Looks the Town Hall up by the plugin's name and is only valid after a tick has added it
        /// to the settings.
        /// </summary>
        InstitutionModel TownHall => (InstitutionModel)settings.GetBuilding(Plugin._fcTownHallName);

        /// <summary>
        /// Makes a live building of the model on a fresh Institution with its own new state.
        /// </summary>
        Building Built(BuildingModel model)
        {
            var building = new GameObject(model.name).AddComponent<Institution>();
            made.Add(building.gameObject);
            building.SetUp(model, building.CreateState());
            return building;
        }

        /// <summary>
        /// Setting up a BuildingPanel with a built building is what opens the window; Find returns
        /// null when no Town Hall window exists.
        /// </summary>
        Transform OpenPanelOf(BuildingModel model)
        {
            var panel = new GameObject("Panel").AddComponent<BuildingPanel>();
            made.Add(panel.gameObject);
            panel.SetUpBuilding(Built(model));
            return canvas.transform.Find("FC_TownHall_Root/Window");
        }

        /// <summary>
        /// Throws if the path is missing, so a missing child fails the test.
        /// </summary>
        static string Text(Transform t, string path) => t.Find(path).GetComponent<TMP_Text>().text;

        // J19: the Town Hall is in the settings with its texts, look and build data, in the pool, the shop
        // and unlocked; its panel opens a card per active race in order; a click buys a villager.
        [Fact]
        public void TownHallIsBuiltShownAndRecruitsAVillagerForTwoAmber()
        {
            // The tick comes before loading so that the Town Hall is already in the settings when
            // the pool is built.
            BuildingManager.Tick();
            content.OnLoading();
            var hall = TownHall;
            // Reads the Simplified Chinese text that the plugin registered for a key.
            string Zh(LocaText t) => MB.Texts[(SystemLanguage.ChineseSimplified, t.key)];
            Assert.Equal(("Town Hall", "城镇大厅", "Town Hall", "城镇大厅"), (hall.displayName.Text, Zh(hall.displayName), hall.label.Text, Zh(hall.label)));
            Assert.Equal(("Altar", new Vector2Int(3, 3), FieldType.Grass, 0), (hall.category, hall.size, hall.fieldType, hall.order));
            Assert.Equal(new[] { new Good("[Mat Raw] Wood", 15) }, hall.requiredGoods);
            Assert.Same(temple.prefab, hall.prefab);
            Assert.Same(temple.icon, hall.icon);
            Assert.Contains(hall.Name, content.State.buildings);
            Assert.True(Serviceable.ConstructionService.ShouldShowInShop(hall));
            Assert.True(content.IsUnlocked(hall));

            var window = OpenPanelOf(hall);
            Assert.Equal("城镇大厅", Text(window, "Title"));
            Assert.NotNull(window.Find("Close").GetComponent<Button>());
            Assert.Equal("X", Text(window, "Close/X"));
            Assert.Same(gameText.font, window.Find("Title").GetComponent<TMP_Text>().font);
            Assert.Equal(32, window.Find("Backdrop").GetComponent<Image>().sprite.texture.width);
            var cards = window.Find("Scroll/Viewport/Content");
            // The Human race is listed first in settings, but Beaver (order 1) comes before Human
            // (order 2); the inactive Lizard gets no card.
            Assert.Equal(new[] { "Card_Beaver", "Card_Human" }, cards.Cast<Transform>().Select(c => c.name));
            var card = cards.GetChild(0);
            Assert.Equal(("Beavers", "2"), (Text(card, "Header/HeaderLabel"), Text(card, "Price/PriceText")));
            Assert.Same(beaver.icon, card.Find("AvatarBox/Avatar").GetComponent<Image>().sprite);
            Assert.Same(amber.icon, card.Find("Price/AmberIcon").GetComponent<Image>().sprite);

            card.Find("Recruit").GetComponent<Button>().onClick.Invoke();
            // The recruit costs 2 Amber: 5 - 2 = 3.
            Assert.Equal(3, warehouse.Goods.GetAmount(amber.Name));
            Assert.Equal("Beaver", Assert.Single(villagers.Races.SelectMany(r => r.Value)).Race);
            Assert.Equal("+1 Beavers", Text(window, "Status"));
        }

        [Fact]
        public void WithTooLittleAmberTheClickSaysSoAndSpawnsNothing()
        {
            BuildingManager.Tick();
            // This leaves 1 Amber, one short of the price of 2.
            warehouse.Goods.Remove(amber.Name, 4);
            var window = OpenPanelOf(TownHall);
            window.Find("Scroll/Viewport/Content").GetChild(0).Find("Recruit").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("琥珀不足 / not enough Amber", Text(window, "Status"));
            // A refused recruit takes nothing from the warehouse.
            Assert.Equal(1, warehouse.Goods.GetAmount(amber.Name));
            Assert.Empty(villagers.Races);
        }

        // Loading before the Town Hall is in the settings leaves it out of the pool; the next tick puts it in.
        [Fact]
        public void WhenLoadingCameFirstTheNextTickPutsTheTownHallIntoThePool()
        {
            content.OnLoading();
            // The Town Hall is not yet in the settings, so loading puts nothing in the pool.
            Assert.Empty(content.State.buildings);
            BuildingManager.Tick();
            Assert.Equal(new[] { Plugin._fcTownHallName }, content.State.buildings);
        }

        // Where the game would neither unlock nor show it (no pool entry, no content service), the
        // Town Hall still is; another building is not.
        [Fact]
        public void TownHallIsUnlockedAndInTheShopWhereTheGameWouldNotHaveIt()
        {
            BuildingManager.Tick();
            // With no content service the game has no pool to consult; IsUnlocked is still called
            // on the local instance.
            Serviceable.GameContentService = null;
            Assert.Equal((true, true), (content.IsUnlocked(TownHall), Serviceable.ConstructionService.ShouldShowInShop(TownHall)));
            // The temple never entered a pool here, so it stays locked and out of the shop.
            Assert.Equal((false, false), (content.IsUnlocked(temple), Serviceable.ConstructionService.ShouldShowInShop(temple)));
        }

        [Fact]
        public void ReopeningLeavesOneWindowClosingRemovesItAndOtherPanelsOpenNone()
        {
            BuildingManager.Tick();
            OpenPanelOf(TownHall);
            var window = OpenPanelOf(TownHall);
            // A second open replaces the first, leaving a single root under the canvas.
            Assert.Equal(1, canvas.transform.childCount);
            window.Find("Close").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(0, canvas.transform.childCount);
            // A non-Town-Hall panel builds no window, so the lookup is null.
            Assert.Null(OpenPanelOf(temple));
            Assert.Equal(0, canvas.transform.childCount);
        }

        [Fact]
        public void WithNoActiveRaceTheWindowSaysSoAndHasNoCards()
        {
            BuildingManager.Tick();
            // Leaves only an inactive race.
            settings.Races = new[] { Race("Lizard", 0, false) };
            var window = OpenPanelOf(TownHall);
            Assert.Equal("没有可选种族 / no races available", Text(window, "Status"));
            // With no races, no scroll area is built at all.
            Assert.Null(window.Find("Scroll"));
        }

        // A missing villagers service or a spawn that fails gives the 2 Amber back.
        [Theory]
        [InlineData(false, "居民服务不可用 / villager service unavailable")]
        [InlineData(true, "招募失败 / recruit failed")]
        public void AFailedRecruitGivesTheAmberBack(bool withService, string status)
        {
            BuildingManager.Tick();
            // With true the service exists but never spawns; with false there is none.
            Serviceable.VillagersService = withService ? new NoSpawns() : null;
            var window = OpenPanelOf(TownHall);
            window.Find("Scroll/Viewport/Content").GetChild(0).Find("Recruit").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(status, Text(window, "Status"));
            // The full 5 Amber is back, so the 2 taken were refunded.
            Assert.Equal(5, warehouse.Goods.GetAmount(amber.Name));
        }

        /// <summary>
        /// A villagers service stub whose spawn always yields null, standing for a spawn that
        /// fails.
        /// </summary>
        class NoSpawns : IVillagersService
        {
            public Dictionary<string, List<Villager>> Races { get; } = new Dictionary<string, List<Villager>>();
            public Villager GetVillager(int id) => null;
            public Villager GetDefaultProfessionVillager(string race, ProductionBuilding building) => null;
            public void ReleaseFromProfession(Villager villager, bool leaveWorkplace) { }
            public void SetProfession(Villager villager, string profession, ProductionBuilding building, int workplace, bool joinWorkplace) { }
            /// <summary>
            /// Returning null is what drives the recruit-failed path.
            /// </summary>
            public Villager SpawnNewVillager(RaceModel race) => null;
        }
    }
}
