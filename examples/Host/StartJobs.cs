// J2, J3, J18, J24: custom cornerstones, game start, building flags, corrupted modded save, run from the host on made-up game data.
using System;
using System.Linq;
using ATS_API.SaveLoading;
using BepInEx.Logging;
using Eremite.Buildings;
using Eremite.Characters.Villagers;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using UnityEngine;

partial class Program
{
    static void RunStartJobs()
    {
        var settings = MainController.Instance.Settings;
        var (state, storage, hostility, construction, effects, buildings) = (Serviceable.StateService, Serviceable.StorageService,
            Serviceable.HostilityService, Serviceable.ConstructionService, settings.effects, settings.Buildings);
        try
        {
            // J2, J3: a new save whose settings hold two of the seven starting cornerstones (one already applied) and
            // whose main warehouse holds 40 wood and 350 amber; the game is started twice.
            Serviceable.StateService = new StateService();
            Serviceable.StateService.Effects.perks["Amber for Wood"] = new PerkState { name = "Amber for Wood", stacks = 1 };
            Serviceable.HostilityService = new HostilityService();
            var warehouse = new GameObject("J3 Main Warehouse").AddComponent<Storage>();
            warehouse.Goods.Add("[Mat Raw] Wood", 40);
            warehouse.Goods.Add("[Valuable] Amber", 350);
            Serviceable.StorageService = new StorageService { Main = warehouse };
            settings.effects = effects.Concat(new[] { Model<EffectModel>("Accidental Barrels"), Model<EffectModel>("Amber for Wood") }).ToArray();
            var game = new GameObject("J3 GameController").AddComponent<GameController>();
            game.StartGame();
            game.StartGame();
            var hooked = Serviceable.StateService.HookedEffects.activeEffects.GroupBy(h => h.model).Select(g => $"{g.Key} x{g.Count()}");
            string Loss(VillagerLossType loss, bool async)
            {
                var villager = new GameObject("J2 Villager").AddComponent<Villager>();
                if (async) villager.DieAsync(loss, "J2"); else villager.Die(loss, "J2");
                return $"{(async ? "DieAsync" : "Die")}({loss}) {(villager.IsDead ? "gone" : "stays")}";
            }
            Console.WriteLine($"J2 cornerstones applied after two starts: {string.Join(", ", hooked)}; losses: "
                + string.Join(", ", new[] { Loss(VillagerLossType.Death, false), Loss(VillagerLossType.Death, true), Loss(VillagerLossType.Leave, false),
                    Loss(VillagerLossType.Leave, true), Loss(VillagerLossType.Event, false) }));
            var perks = Serviceable.StateService.Effects.perks.Values.Select(p => $"{p.name} x{p.stacks}");
            var goods = warehouse.Goods.goods.Select(g => $"{g.Key} {g.Value}");
            Console.WriteLine($"J3 starting cornerstones: {string.Join(", ", perks)}; warehouse: {string.Join(", ", goods)} (no planks added); "
                + $"hostility {Serviceable.HostilityService.effectHostility}; FC AUDIT blocks this session: {ManualLogSource.Lines.Count(l => l.Contains("FC AUDIT"))}");

            // J18: the buildings panel starts with a rain catcher and a trading post whose flags are off, then again.
            var rain = Model<RainCatcherModel>("J18 Rain Catcher");
            var post = Model<TradingPostModel>("J18 Trading Post");
            settings.Buildings = new BuildingModel[] { rain, post, Model<CampModel>("J18 Woodcutters Camp") };
            Serviceable.ConstructionService = new ConstructionService();
            int lines = ManualLogSource.Lines.Count;
            new GameObject("J18 Buildings Panel").AddComponent<Eremite.View.HUD.Construction.BuildingsPanel>();
            Frames.Step();
            new GameObject("J18 Buildings Panel again").AddComponent<Eremite.View.HUD.Construction.BuildingsPanel>();
            Frames.Step();
            Console.WriteLine($"J18 rain catcher repeatable: {rain.repeatable}, trading post movable: {post.movable}, "
                + $"flag log lines for two panel starts: {ManualLogSource.Lines.Skip(lines).Count(l => l.Contains("building flags"))}");

            // J24: a modded save that could not be read.
            var task = ModdedSaveManagerService.CreateSaveCorruptionTask("J24 Settlement", "modded data unreadable");
            var wait = ModdedSaveManagerService.WaitForDecision(task);
            Console.WriteLine($"J24 corrupted save: wait {(wait == null ? "skipped" : "pending")}, decision {task.decision}");
        }
        finally
        {
            (Serviceable.StateService, Serviceable.StorageService, Serviceable.HostilityService, Serviceable.ConstructionService) = (state, storage, hostility, construction);
            (settings.effects, settings.Buildings) = (effects, buildings);
        }
    }
}
