// J12, J16, J17: free upgrades and rainpunk, defeats leave no trace, spawner drag placing, run from the host on made-up game data.
using System;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Buildings.UI.Rainpunk;
using Eremite.Model;
using Eremite.Services;
using Eremite.View.HUD;
using Eremite.View.HUD.Construction;
using Eremite.WorldMap;
using HarmonyLib;
using TMPro;
using UnityEngine;

partial class Program
{
    static void RunBuildingJobs()
    {
        var (buildings, storage, blackboard, map, sounds, construction) = (Serviceable.BuildingsService, Serviceable.StorageService,
            Serviceable.GameBlackboardService, Serviceable.MapService, Serviceable.SoundsManager, Serviceable.ConstructionService);
        var warehouse = new GameObject("J12 Warehouse").AddComponent<Storage>();
        warehouse.Goods.Add("Parts", 5);
        Serviceable.BuildingsService = new BuildingsService();
        Serviceable.StorageService = new StorageService { Main = warehouse };
        Serviceable.GameBlackboardService = new GameBlackboardService();
        Serviceable.MapService = new MapService();
        Serviceable.SoundsManager = new SoundsManager();
        Serviceable.ConstructionService = new ConstructionService();
        try
        {
            // J12: three houses of one model (two upgrade levels costing planks the warehouse lacks), one at max level.
            var houseModel = Model<HouseModel>("Shelter");
            houseModel.levels = new[] { new BuildingLevelModel { requiredGoods = new[] { new Good("Planks", 5) }, options = 2 },
                                        new BuildingLevelModel { requiredGoods = new[] { new Good("Planks", 8) }, options = 2 } };
            House[] houses = { J12House(houseModel, 0), J12House(houseModel, 0), J12House(houseModel, 2) };
            bool canUpgrade = houses[0].CanUpgrade(), goodsAvailable = houses[0].AllGoodsAvailableFor(0);
            houses[0].RemoveGoods(0, null);
            houses[0].Upgrade(0, 1);
            var panel = new GameObject("Upgrades Panel").AddComponent<BuildingUpgradesPanel>();
            panel.Show(houses[0]);
            var upgradesPanel = Traverse.Create(panel);
            bool goodsShown = upgradesPanel.Field("goodsLayout").GetValue<Component>().gameObject.activeSelf
                || upgradesPanel.Field("noGoodsText").GetValue<GameObject>().activeSelf;
            Console.WriteLine($"J12 free upgrade: CanUpgrade={canUpgrade}, AllGoodsAvailableFor={goodsAvailable}, goods area shown={goodsShown}, " +
                $"levels after Upgrade(0,1) on the first house={string.Join("/", Array.ConvertAll(houses, h => h.GetCurrentLevel()))}, " +
                $"second house upgrade [0][1]={houses[1].UpgradableState.upgrades[0][1]}");

            var workshopModel = Model<WorkshopModel>("Smelter");
            workshopModel.rainpunkPrice = new Good("Parts", 3);
            var workshop = new GameObject("Smelter").AddComponent<Workshop>();
            workshop.SetUp(workshopModel, workshop.CreateState());
            Workshop raised = null;
            ((GameBlackboardService)Serviceable.GameBlackboardService).OnRainpunkUnlocked.Subscribe(w => raised = w);
            workshop.UnlockRainpunk();
            var rainpunkPanel = new GameObject("Rainpunk Panel").AddComponent<BuildingRainpunkPanel>();
            rainpunkPanel.workshop = workshop;
            rainpunkPanel.unlockCounter = new GameObject("Counter").AddComponent<TextMeshProUGUI>();
            rainpunkPanel.SetUpUnlockPrice();
            Console.WriteLine($"J12 free rainpunk: unlocked={workshop.state.rainpunkUnlocked}, event raised={raised == workshop}, " +
                $"Parts left={warehouse.Goods.GetAmount("Parts")} of 5, unlock text=\"{rainpunkPanel.unlockCounter.text}\"");

            // J16: a defeat, then a win.
            var (stats, history, cycle) = (new StatsService(), new GameHistoryCreator(), new CycleStateGameUpdater());
            foreach (bool won in new[] { false, true })
            {
                history.SaveHistory(won);
                stats.GameFinished(won);
                cycle.GameFinished(won, won ? "Won City" : "Lost City");
                cycle.AddFailedCity(won, "Lost City");
            }
            var loaded = new WorldStateService().FixState(new WorldState { failedCities = { "Old Failed City" } });
            Console.WriteLine($"J16 defeat then win: history={history.history.Count}, stats wins/defeats={stats.wins}/{stats.defeats}, " +
                $"failed cities={cycle.World.failedCities.Count}, cycle years={cycle.years}, failed cities in a loaded world state={loaded.failedCities.Count}");

            // J17: a 3x3 drag of the grass spawner over a map with one building; another plan holds the empty fields (0,2) and (3,0).
            var spawnerModel = Model<SpawnerModel>("Biome Grass Spawner");
            spawnerModel.prefab = new GameObject("Biome Grass Spawner").AddComponent<Spawner>();
            Serviceable.MapService.Objects[new Vector2Int(1, 1)] = houses[0];
            var buildingsPanel = new GameObject("Buildings Panel").AddComponent<BuildingsPanel>();
            var planner = Traverse.Create(buildingsPanel).Field("fieldsPlanner").GetValue<FieldsPlanner>();
            planner.reserved.UnionWith(new[] { new Vector2Int(0, 2), new Vector2Int(3, 0) });
            var request = buildingsPanel.CreateRequest(spawnerModel);
            bool heldAllowed = planner.IsAvaiable(3, 0);
            ((GroupRequest)request).Drag(new Vector2Int(0, 0), new Vector2Int(2, 2));
            request.Dispose();
            Console.WriteLine($"J17 spawner drag: request={request.GetType().Name}, spawners placed={Serviceable.BuildingsService.Buildings.Count} of 9 fields " +
                $"(1 built on), held field allowed during drag={heldAllowed}, after Dispose={planner.IsAvaiable(3, 0)}, " +
                $"sounds={((SoundsManager)Serviceable.SoundsManager).Played.Count}, a house gets {buildingsPanel.CreateRequest(houseModel).GetType().Name}");
            UnityEngine.Object.Destroy(buildingsPanel.gameObject);
        }
        finally
        {
            (Serviceable.BuildingsService, Serviceable.StorageService, Serviceable.GameBlackboardService, Serviceable.MapService,
                Serviceable.SoundsManager, Serviceable.ConstructionService) = (buildings, storage, blackboard, map, sounds, construction);
        }
    }

    static House J12House(HouseModel model, int level)
    {
        var house = new GameObject(model.name).AddComponent<House>();
        var state = (UpgradableBuildingState)house.CreateState();
        state.id = Serviceable.StateService.GetUniqueId();
        state.level = level;
        house.SetUp(model, state);
        Serviceable.BuildingsService.Houses[state.id] = house;
        return house;
    }
}
