// J4-J9, J13-J15: the game's numbers, run from the host on made-up game data.
using System;
using System.Collections.Generic;
using System.Linq;
using Eremite;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Characters.Behaviours;
using Eremite.Characters.Villagers;
using Eremite.Controller;
using Eremite.Controller.Generator;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using UnityEngine;

partial class Program
{
    static void RunNumberJobs()
    {
        var (state, buildings, settings) = (Serviceable.StateService, Serviceable.BuildingsService, MainController.Instance.Settings);
        var (oldBuildings, oldBaseHP) = (settings.Buildings, settings.blightConfig.hearthBaseHP);
        Serviceable.StateService = new StateService();
        var bs = new BuildingsService();
        Serviceable.BuildingsService = bs;
        var effects = Serviceable.StateService.Effects;
        var service = new EffectsService();
        try
        {
            // J4: the game's penalty speed 0.5.
            Console.WriteLine($"J4 impatience: 0.5 -> {new ReputationService { penaltySpeed = 0.5f }.GetReputationPenaltySpeed()}");

            // J5: a walk bonus of 1 for woodcutters and farmers; camps of woodcutters and of farmers at rate 1.
            var (woodcutter, farmer) = (Model<ProfessionModel>("Woodcutter"), Model<ProfessionModel>("Farmer"));
            effects.professionsBonusSpeed["Woodcutter"] = effects.professionsBonusSpeed["Farmer"] = 1f;
            Camp woodCamp = NumberBuilding<Camp>(Model<CampModel>("Woodcutters Camp"), woodcutter), farm = NumberBuilding<Camp>(Model<CampModel>("Farm Camp"), farmer);
            Console.WriteLine($"J5 woodcutters: walk Woodcutter 1 -> {service.GetProfessionBonusSpeed("Woodcutter")}, Farmer 1 -> {service.GetProfessionBonusSpeed("Farmer")}; " +
                $"work rate woodcutters' camp 1 -> {service.GetInternalProductionRate(woodCamp)}, farmers' camp 1 -> {service.GetInternalProductionRate(farm)}");

            // J6: 10 food stockpiles and 3 artifacts for a daily run and for a settlement.
            var currencies = new List<MetaCurrency> { new MetaCurrency("Food Stockpiles", 10), new MetaCurrency("Artifacts", 3) };
            var daily = new DailyService { rewards = { ["Daily"] = currencies } };
            var meta = new MetaEconomyService { currencies = { ["Settlement"] = currencies } };
            string Amounts(List<MetaCurrency> list) => string.Join(", ", list.Select(c => c.name + " " + c.amount));
            Console.WriteLine($"J6 meta rewards: 10/3 -> daily {Amounts(daily.GetRewardsFor("Daily"))}; regular {Amounts(meta.GetCurrenciesFor("Settlement"))}");

            // J7: sorted perks with one broken state (empty name).
            var perks = new PerksService { SortedPerks = { new PerkState { name = "Stonecutters" }, new PerkState { name = "" }, new PerkState { name = "Bakers" } } };
            perks.Sort();
            Console.WriteLine($"J7 broken perks: sorted [{string.Join(", ", perks.SortedPerks.Select(p => "\"" + p.name + "\""))}]");

            // J8: the hooks that run after OnServicesReady (Program.cs), then a new settings array of fresh models.
            var resources = new ResourcesService();
            resources.PrepareCampsMatrix();
            new GameLoader().SetUpInitialState();
            var hearth = NumberBuilding<Hearth>(settings.Buildings.OfType<HearthModel>().First(), null);
            hearth.SetUp(hearth.BuildingModel, hearth.BuildingState);
            woodCamp.SetUp(woodCamp.BuildingModel, woodCamp.BuildingState);
            var (hearthModel, campModel) = (settings.Buildings.OfType<HearthModel>().First(), settings.Buildings.OfType<CampModel>().First());
            Console.WriteLine($"J8 coverage after every hook again: hearth range {hearthModel.hubRange}, camp distance {campModel.maxDistance}, camps matrix {resources.CampsMatrix[campModel.Name]}");
            var (newHearth, newCamp) = (Model<HearthModel>(hearthModel.Name), Model<CampModel>(campModel.Name));
            (newHearth.hubRange, newCamp.maxDistance) = (10f, 8f);
            settings.Buildings = new BuildingModel[] { newHearth, newCamp };
            MainController.Instance.OnServicesReady();
            Console.WriteLine($"J8 coverage of a new settings array (10, 8): hearth range {newHearth.hubRange}, camp distance {newCamp.maxDistance}");
            settings.Buildings = oldBuildings;

            // J9: a workshop whose extra-production bonus is 2, an automaton and a villager working it.
            var workshop = NumberBuilding<Workshop>(Model<WorkshopModel>("Smelter"), null);
            workshop.UpgradableState.chanceForExtraProductionBonus = 2f;
            var robot = new GameObject("Automaton").AddComponent<Automaton>();
            var villager = new GameObject("Villager").AddComponent<Villager>();
            var calculator = new ProductionCalculator();
            Console.WriteLine($"J9 automatons: output multiplier automaton {calculator.GetProductionMultiplier(workshop, null, robot, 0f)}, villager {calculator.GetProductionMultiplier(workshop, null, villager, 0f)}; " +
                $"rate automaton {service.GetProductionRate(workshop, robot, null)}, villager {service.GetProductionRate(workshop, villager, null)}");
            MB.Texts[(SystemLanguage.English, "GameUI_WorkerSlot_AutomatonTooltip_Desc")] = "stored tooltip";
            MB.Texts[(SystemLanguage.English, "GameUI_Other")] = "stored other";
            string tooltip = MB.GetText("GameUI_WorkerSlot_AutomatonTooltip_Desc");
            Console.WriteLine($"J9 texts: automaton tooltip {(tooltip != "stored tooltip" ? "the mod's text (" + tooltip.Length + " chars)" : "\"" + tooltip + "\"")}, other key \"{MB.GetText("GameUI_Other")}\"");
            MB.Texts.Remove((SystemLanguage.English, "GameUI_WorkerSlot_AutomatonTooltip_Desc"));
            MB.Texts.Remove((SystemLanguage.English, "GameUI_Other"));
            var brain = new ActorBrain();
            Console.WriteLine($"J9 empty brain: icon {(brain.GetCurrentIcon() == null ? "null" : "set")}, description \"{brain.GetCurrentDescription()}\", progress {brain.GetCurrentProgress()}, good {(brain.GetCurrentGood().Equals(Good.None) ? "None" : "set")}");
            var list = new ActorTasksList();
            list.SetUp(villager, brain, new ActorTaskState(ActorTaskType.Work));
            brain.PushTask(list);
            var needs = new FulfillNeeds();
            needs.SetUp(null, brain, new ActorTaskState(ActorTaskType.Work));
            var instant = new BaseInstantTask { icon = new Sprite() };
            Console.WriteLine($"J9 tasks: after ActorTasksList.OnStart the brain runs {brain.GetCurrentDescription()}; FulfillNeeds without villager CanStart={needs.CanStart()}; " +
                $"instant task icon {(instant.GetIcon() == null ? "null" : "set")}, description \"{instant.GetDescription()}\"");

            // J13: hearth base HP 100, upgrade bonus 20, level 2 main hearth; a 2x2 blue, a gold and a green decoration.
            settings.blightConfig.hearthBaseHP = 100;
            effects.hearthBonusHP = 20;
            hearth.UpgradableState.level = 2;
            bs.MainHearth = hearth;
            var (blue, gold) = (Model<DecorationTier>("Blue"), Model<DecorationTier>("Gold"));
            (blue.order, gold.order) = (1, 2);
            NumberDecoration(bs, "Blue Fountain", blue, 2);
            NumberDecoration(bs, "Gold Statue", gold, 1);
            NumberDecoration(bs, "Green Bush", null, 1);
            var resolve = new ResolveService { resolve = { ["Humans"] = 5f } };
            Console.WriteLine($"J13 hearth and decorations: max HP {service.GetHearthMaxHP()}; production factor camp 1 -> {calculator.GetProductionFactor(woodCamp)}, " +
                $"workshop 1 -> {calculator.GetProductionFactor(workshop)}; resolve of Humans 5 -> {resolve.GetResolveFor("Humans")}");

            // J14: a house model with 2 places.
            var houseModel = Model<HouseModel>("Shelter");
            houseModel.housingPlaces = 2;
            Console.WriteLine($"J14 houses: capacity 2 -> house {service.GetHouseCapacity(NumberBuilding<House>(houseModel, null))}, model {service.GetHouseCapacity(houseModel)}");

            // J15: the game's 3 routes, then 30.
            effects.tradeRoutes = 3;
            int three = service.GetTradeRoutesAmount();
            effects.tradeRoutes = 30;
            Console.WriteLine($"J15 trade routes: 3 -> {three}, 30 -> {service.GetTradeRoutesAmount()}");
        }
        finally
        {
            (Serviceable.StateService, Serviceable.BuildingsService) = (state, buildings);
            (settings.Buildings, settings.blightConfig.hearthBaseHP) = (oldBuildings, oldBaseHP);
        }
    }

    static T NumberBuilding<T>(BuildingModel model, ProfessionModel profession) where T : Building
    {
        model.Profession = profession;
        var building = new GameObject(model.Name).AddComponent<T>();
        building.SetUp(model, building.CreateState());
        return building;
    }

    static void NumberDecoration(BuildingsService bs, string name, DecorationTier tier, int side)
    {
        var model = Model<DecorationModel>(name);
        (model.tier, model.size) = (tier, new Vector2Int(side, side));
        bs.Decorations[bs.Decorations.Count + 1] = NumberBuilding<Decoration>(model, null);
    }
}
