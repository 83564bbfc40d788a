// J10, J11: embark screen and points, unlocked buildings and the shop, run from the host on made-up game data.
using System;
using System.Linq;
using System.Reflection;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Services;
using Eremite.View.Menu.Pick;
using UnityEngine;
using UnityEngine.UI;

partial class Program
{
    static void RunEmbarkJobs()
    {
        var main = MainController.Instance.Settings;
        var (mainContent, contentService, mainShop) = (MetaStateService.Content, Serviceable.GameContentService, Serviceable.ConstructionService);
        var mainState = contentService.State;
        var hall = main.GetBuilding((string)typeof(WelroDex.Plugin).GetField("_fcTownHallName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        var s = Model<Settings>("Embark Settings");
        s.Goods = new[] { "Crystalized Dew", "Copper Ore", "Copper Bar", "Plant Fiber", "Herbs", "Ocean Essence", "Dye", "Pipes", "Fertilizer", "Wood", "Amber" }
            .Select(n => { var g = Model<GoodModel>("[Good] " + n); g.displayName = new LocaText(n); return g; }).ToArray();
        var camp = Model<CampModel>("Herbalist Camp");
        var smelter = Model<BuildingModel>("Smelter");
        s.Buildings = new[]
        {
            camp, Model<GathererHutModel>("Forager Hut"), Model<FishingHutModel>("Fishing Hut"), Model<FarmModel>("Herb Farm"), smelter,
            Model<BuildingModel>("Brewery"), Model<BuildingModel>("Greenhouse"), Model<BuildingModel>("Rain Collector"), Model<BuildingModel>("Workbench"),
            Model<BuildingModel>("Biome Grass Spawner"), Model<BuildingModel>("Homestead"), Model<CampModel>("Ruined Herbalist Camp"),
            Model<FarmModel>("Herb Farm (no reward)"), Model<CampModel>("Primitive Forager's Camp"), hall,
        };
        foreach (var b in s.Buildings) { b.displayName ??= new LocaText(b.Name); b.category ??= b.Name == "Homestead" ? null : "Industry"; }
        s.GetBuilding("Rain Collector").displayName = new LocaText("Advanced Rain Collector");
        s.GetBuilding("Rain Collector").prefab = new GameObject("Rain Collector").AddComponent<Building>();
        s.GetBuilding("Workbench").displayName = new LocaText("Advanced Workbench");
        EffectModel Effect<T>(string name, string display, BuildingModel building = null) where T : EffectModel
        {
            var e = Model<T>(name);
            e.displayName = new LocaText(display);
            if (e is BaseBuildingEffectModel be) be.building = building;
            return e;
        }
        s.effects = new[]
        {
            Effect<CompositeEffectModel>("Insect Supply Line", "Insect Supply Line"), Effect<EffectModel>("Insect Supply Plaque", "Insect Supply Line"),
            Effect<BaseBuildingEffectModel>("Herbalist Camp Blueprint", "Herbalist Camp", camp), Effect<EffectModel>("Herb Farm Blueprint", "Herb Farm"),
            Effect<BaseBuildingEffectModel>("Smelter Blueprint", "Smelter", smelter),
        };
        MainController.Instance.Settings = s;
        try
        {
            // J10: points, the embark options, the pick screen.
            s.embarkConfig.preparationPoints = 3;
            MainController.Instance.OnServicesReady();
            int afterReady = s.embarkConfig.preparationPoints;
            var screenRoot = new GameObject("BuildingsPickScreen", typeof(RectTransform));
            var screen = screenRoot.AddComponent<BuildingsPickScreen>();
            s.embarkConfig.preparationPoints = 3;
            int screenPoints = screen.GetBasePreparationPoints();
            s.embarkConfig.preparationPoints = 3;
            int metaPoints = new MetaPerksService().GetBasePreparationPoints();

            MetaStateService.Content = new ContentState { buildings = { "Herbalist Camp", "Herb Farm", "Smelter", "Brewery" } };
            var bonuses = new MetaStateService().CreateEmbarkBonuses();
            Console.WriteLine($"J10 points: after OnServicesReady {afterReady}, pick screen {screenPoints}, meta perks {metaPoints} (base 3); "
                + $"embark building options: {string.Join(", ", bonuses.buildingsOptions.Select(o => o.name))}");

            RectTransform Child(string name, Transform parent, params Type[] components)
            {
                var rt = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
                rt.SetParent(parent, false);
                return rt;
            }
            var picked = Child("Picked", Child("Content", screenRoot.transform), typeof(Image));
            picked.sizeDelta = new Vector2(400f, 200f);
            var grid = Child("Content", picked, typeof(GridLayoutGroup));
            grid.localPosition = new Vector3(0f, -40f, 0f);
            var layout = grid.GetComponent<GridLayoutGroup>();
            (layout.constraint, layout.constraintCount, layout.cellSize, layout.spacing) = (GridLayoutGroup.Constraint.FixedColumnCount, 9, new Vector2(40f, 40f), new Vector2(4f, 4f));
            var confirm = Child("ConfirmButton", picked);
            (confirm.anchoredPosition, confirm.sizeDelta) = (new Vector2(0f, 30f), new Vector2(160f, 40f));
            float before = picked.rect.height;

            bonuses.goodsOptions.Add(new GoodPickState { name = "[Good] Wood", amount = 20, cost = 2 });
            foreach (var e in new[] { "Herbalist Camp Blueprint", "Herb Farm Blueprint", "Smelter Blueprint" })
                bonuses.effectsOptions.Add(new ConditionPickState { name = e, cost = 2 });
            screen.Show(bonuses);
            screen.Show(bonuses);
            Frames.Step(3);
            int rows = (WelroDex.FCConfig.EmbarkMaxPicks.Value + 8) / 9;
            float above = picked.rect.height - confirm.anchoredPosition.y - confirm.rect.height / 2f;
            Console.WriteLine($"J10 pick screen: maxInOffer {screen.maxInOffer}; goods offered {string.Join(", ", screen.goodsSlots)}; "
                + $"new offers {string.Join(", ", bonuses.goodsOptions.Skip(1).Select(g => g.amount + "/" + g.cost).Distinct())}; "
                + $"effects offered {string.Join(", ", bonuses.effectsOptions.Select(o => o.name + " " + o.cost))}");
            Console.WriteLine($"J10 picked list: height {before} -> {picked.rect.height}; {WelroDex.FCConfig.EmbarkMaxPicks.Value} picks = {rows} rows of 44 below 40 "
                + $"= {40 + rows * 44} of {above} above the confirm button");

            // J11: the meta content, loading the game content, the unlock answers and the shop.
            MetaStateService.Content = new ContentState
            {
                buildings = { "Smelter", "Herbalist Camp", "Smelter" },
                essentialBuildings = { "Brewery", "Brewery", "Primitive Forager's Camp" },
            };
            new MetaPerksService().GetBasePreparationPoints();
            new MetaPerksService().GetBasePreparationPoints();
            var meta = MetaStateService.Content;
            Console.WriteLine($"J11 meta content: buildings {string.Join(", ", meta.buildings)}; essential {string.Join(", ", meta.essentialBuildings)}");

            contentService.State = null;
            contentService.OnLoading();
            Console.WriteLine($"J11 game content after OnLoading: {string.Join(", ", contentService.State.buildings)}");
            Console.WriteLine("J11 unlocked: " + string.Join(", ", s.Buildings.Select(b => b.Name + "=" + contentService.IsUnlocked(b))));
            Serviceable.ConstructionService = new ConstructionService();
            Console.WriteLine("J11 in shop: " + string.Join(", ", s.Buildings.Select(b => b.Name + "=" + Serviceable.ConstructionService.ShouldShowInShop(b))));
        }
        finally
        {
            MainController.Instance.Settings = main;
            MetaStateService.Content = mainContent;
            contentService.State = mainState;
            contentService.CacheProperties();
            Serviceable.ConstructionService = mainShop;
        }
    }
}
