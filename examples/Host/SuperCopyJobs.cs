// J21: super copy, run from the host on made-up game data.
using System;
using System.Linq;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Controller;
using Eremite.Controller.Buildings;
using Eremite.Model;
using Eremite.Services;
using Eremite.View.HUD;
using UnityEngine;

partial class Program
{
    static void RunSuperCopyJobs()
    {
        var settings = MainController.Instance.Settings;
        var (goods, automatons, storage, villagers, actors, automatonsService, buildings, map) = (settings.Goods, settings.Automatons,
            Serviceable.StorageService, Serviceable.VillagersService, Serviceable.ActorsService, Serviceable.AutomatonsService,
            Serviceable.BuildingsService, Serviceable.MapService);
        var warehouse = new GameObject("J21 Warehouse").AddComponent<Storage>();
        var pipe = Model<GoodModel>("[Mat Processed] Pipe");
        pipe.displayName = new LocaText("Pipe");
        warehouse.Goods.Add(pipe.Name, 5);
        var clay = Model<AutomatonModel>("Clay Automaton");
        clay.occupiesWorkplace = true;
        clay.prefab = new GameObject("Clay Automaton").AddComponent<Automaton>();
        settings.Goods = goods.Append(pipe).ToArray();
        settings.Automatons = new[] { Model<AutomatonModel>("Pump Automaton"), clay };
        Serviceable.StorageService = new StorageService { Main = warehouse };
        var villagersService = new VillagersService();
        Serviceable.VillagersService = villagersService;
        Serviceable.ActorsService = new ActorsService();
        Serviceable.AutomatonsService = new AutomatonsService();
        Serviceable.BuildingsService = new BuildingsService();
        Serviceable.MapService = new MapService();
        try
        {
            // A kitchen with two recipes, three workplaces and two upgrade levels of two paths.
            var model = Model<WorkshopModel>("Field Kitchen");
            model.Profession = Model<ProfessionModel>("Cook");
            model.Profession.behaviour = ActorTaskType.Work;
            model.workplaces = new[] { new WorkplaceModel(), new WorkplaceModel(), new WorkplaceModel() };
            model.levels = new[] { new BuildingLevelModel { options = 2 }, new BuildingLevelModel { options = 2 } };
            model.recipes = new[] { Model<RecipeModel>("Skewers"), Model<RecipeModel>("Porridge") };
            model.recipes[0].requiredGoods = new[] { new[] { new Good("Meat", 2), new Good("Insects", 2) } };
            model.recipes[1].requiredGoods = new[] { new[] { new Good("Grain", 2) } };
            model.prefab = new GameObject("Field Kitchen").AddComponent<Workshop>();
            var request = new BuildingRequest(model, new FieldsPlanner(), null);

            // The source: changed recipe settings and ticks, upgrade paths picked, a human, an automaton and a beaver at work.
            var source = (Workshop)request.Place(new Vector2Int(20, 20));
            var skewers = source.state.recipes[0];
            (skewers.active, skewers.prio, skewers.limit, skewers.isLimitLocal) = (false, 3, 40, true);
            (skewers.ingredients[0][0].priority, skewers.ingredients[0][1].allowed) = (2, false);
            (source.UpgradableState.level, source.UpgradableState.upgrades[0][1], source.UpgradableState.upgrades[1][0]) = (2, true, true);
            RaceModel human = Model<RaceModel>("Human"), beaver = Model<RaceModel>("Beaver");
            villagersService.SetProfession(villagersService.SpawnNewVillager(human), source.Profession, source, 0, true);
            Serviceable.AutomatonsService.SpawnNewAutomaton(clay, source);
            villagersService.SetProfession(villagersService.SpawnNewVillager(beaver), source.Profession, source, 2, true);
            villagersService.SpawnNewVillager(human);
            villagersService.SpawnNewVillager(beaver);

            new GameObject("Buildings Input").AddComponent<BuildingsInputController>().TryToCopy(source);
            var copy = (Workshop)request.CreateBuilding(model);
            Frames.Step(2);
            string Seat(int id) => villagersService.GetVillager(id)?.Race ?? (Serviceable.ActorsService.GetActor(id) as Automaton)?.state.model ?? "empty";
            string unplaced = Seat(copy.Workers[1]);
            copy.SetPosition(new Vector3(24f, 0f, 20f));
            copy.ManualPlacingFinished();
            Frames.Step(1);
            var r = copy.state.recipes[0];
            Console.WriteLine($"J21 super copy: Skewers active={r.active} prio={r.prio} limit={r.limit} local={r.isLimitLocal} " +
                $"ticks={string.Join("/", r.ingredients[0].Select(i => i.good.name + (i.allowed ? "+" : "-") + i.priority))}; " +
                $"workplaces={string.Join(", ", copy.Workers.Select(Seat))} (workplace 1 before placing: {unplaced}); pipes left={warehouse.Goods.GetAmount(pipe.Name)} of 5; " +
                $"level before finishing={copy.UpgradableState.level}");
            int robot = copy.Workers[1];
            copy.Workers[1] = 0;
            copy.FinishConstruction();
            Console.WriteLine($"J21 after FinishConstruction: level={copy.UpgradableState.level}, paths=" +
                $"{string.Join(" ", copy.UpgradableState.upgrades.Select(l => string.Concat(l.Select(p => p ? "x" : "-"))))}, " +
                $"robot back in workplace 1={copy.Workers[1] == robot && robot > 0}");
        }
        finally
        {
            (settings.Goods, settings.Automatons) = (goods, automatons);
            (Serviceable.StorageService, Serviceable.VillagersService, Serviceable.ActorsService, Serviceable.AutomatonsService)
                = (storage, villagers, actors, automatonsService);
            (Serviceable.BuildingsService, Serviceable.MapService) = (buildings, map);
        }
    }
}
