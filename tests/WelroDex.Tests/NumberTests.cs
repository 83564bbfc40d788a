/*
 * Checks the plug-in's number changes by calling the patched game services on bare buildings and
 * models. Each test gets a fresh StateService and BuildingsService, installed in Serviceable, so
 * the patched methods read only that test's effects, hearths and decorations. Building creates a
 * component and sets it up from its model. Decoration registers decorations so that hearth HP and
 * resolve can count them by tier and size.
 */
using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Controller.Generator;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J4-J8, J13-J15 through the patched game methods, at the config defaults (FCConfig.Init).
    public class NumberTests
    {
        readonly EffectsService service = new EffectsService();
        readonly BuildingsService buildings = new BuildingsService();

        public NumberTests()
        {
            Game.Load();
            Serviceable.StateService = new StateService();
            Serviceable.BuildingsService = buildings;
        }

        /// <summary>
        /// The effects state of the current test's StateService.
        /// </summary>
        static EffectsState Effects => Serviceable.StateService.Effects;

        internal static T Building<T>(BuildingModel model, ProfessionModel profession = null) where T : Building
        {
            // The profession is written onto the model itself before set-up, so passing null
            // clears any profession an earlier call left on a shared model.
            model.Profession = profession;
            var building = new GameObject(model.Name).AddComponent<T>();
            // SetUp receives the building's own fresh state from CreateState.
            building.SetUp(model, building.CreateState());
            return building;
        }

        [Fact]
        public void ImpatienceIsMultiplied()
            => Assert.Equal(0.5f * 0.1337f, new ReputationService { penaltySpeed = 0.5f }.GetReputationPenaltySpeed(), 5);

        [Fact]
        public void OnlyWoodcuttersWalkAndWorkFaster()
        {
            // Both professions get the same game bonus of 1, so any difference comes from the
            // patch.
            Effects.professionsBonusSpeed["Woodcutter"] = Effects.professionsBonusSpeed["Farmer"] = 1f;
            Assert.Equal(14.37f, service.GetProfessionBonusSpeed("Woodcutter"), 4);
            Assert.Equal(1f, service.GetProfessionBonusSpeed("Farmer"));
            // A camp of woodcutters works at 13.37 while a camp of farmers keeps 1, with each
            // profession set on the same Camp model just before its building is made.
            Assert.Equal(13.37f, service.GetInternalProductionRate(Building<Camp>(Game.Model<CampModel>("Camp"), Game.Model<ProfessionModel>("Woodcutter"))), 4);
            Assert.Equal(1f, service.GetInternalProductionRate(Building<Camp>(Game.Model<CampModel>("Camp"), Game.Model<ProfessionModel>("Farmer"))));
        }

        [Fact]
        public void EveryMetaCurrencyIsMultiplied()
        {
            var currencies = new List<MetaCurrency> { new MetaCurrency("Food Stockpiles", 10), new MetaCurrency("Artifacts", 3) };
            // The same list feeds both the daily rewards and the settlement currencies, so both
            // getters are checked.
            var daily = new DailyService { rewards = { ["Daily"] = currencies } }.GetRewardsFor("Daily");
            var regular = new MetaEconomyService { currencies = { ["Settlement"] = currencies } }.GetCurrenciesFor("Settlement");
            // In both paths 10 becomes 134 and 3 becomes 40.
            Assert.Equal(new[] { 134, 40 }, daily.ConvertAll(c => c.amount));
            Assert.Equal(new[] { 134, 40 }, regular.ConvertAll(c => c.amount));
        }

        [Fact]
        public void PerksWithAnEmptyNameAreDroppedBeforeSorting()
        {
            // The empty name sits between the two real perks.
            var perks = new PerksService { SortedPerks = { new PerkState { name = "Stonecutters" }, new PerkState { name = "" }, new PerkState { name = "Bakers" } } };
            perks.Sort();
            Assert.Equal(new[] { "Bakers", "Stonecutters" }, perks.SortedPerks.ConvertAll(p => p.name));
        }

        // The hooks run again and again; the ranges are scaled once, and a new array of fresh models is scaled again.
        [Fact]
        public void CoverageIsScaledOnceAndAgainForANewSettingsArray()
        {
            var settings = Game.Settings;
            var old = settings.Buildings;
            try
            {
                // The first pass runs OnServicesReady, and the second only puts a new Buildings
                // array in place, which must be scaled as well.
                for (int array = 0; array < 2; array++)
                {
                    var (hearth, camp) = (Game.Model<HearthModel>("Coverage Hearth"), Game.Model<CampModel>("Coverage Camp"));
                    (hearth.hubRange, camp.maxDistance) = (10f, 8f);
                    settings.Buildings = new BuildingModel[] { hearth, camp };
                    if (array == 0) MainController.Instance.OnServicesReady();
                    var resources = new ResourcesService();
                    resources.PrepareCampsMatrix();
                    // The hooks run several times in each pass (matrix preparation, initial state
                    // set-up and each building's set-up), yet every value may be doubled only
                    // once.
                    new GameLoader().SetUpInitialState();
                    Building<Hearth>(hearth);
                    Building<Camp>(camp);
                    // 10 becomes 20 and 8 becomes 16, and the camp matrix holds the doubled
                    // distance.
                    Assert.Equal((20f, 16f, 16f), (hearth.hubRange, camp.maxDistance, resources.CampsMatrix["Coverage Camp"]));
                }
            }
            finally { settings.Buildings = old; }
        }

        [Fact]
        public void HearthHpAddsMultipliedBonusAndDecorationsAndResolveAddsDecorations()
        {
            Game.Settings.blightConfig.hearthBaseHP = 100;
            Effects.hearthBonusHP = 20;
            Decoration("Blue Fountain", 1, 2);
            Decoration("Gold Statue", 2, 1);
            Decoration("Green Bush", 0, 1);
            // Blue Fountain is tier 1 and 2 x 2, so 4 tiles at 150. Gold Statue is tier 2 and 1
            // tile at 300, Green Bush is tier 0 at 50, and the bonus of 20 counts 10 times.
            Assert.Equal(100 + 20 * 10 + 4 * 150 + 300 + 50, service.GetHearthMaxHP());
            // On top of the race's 5, resolve adds per tile 2 for tier 1, 3 for tier 2 and 1 for
            // tier 0.
            Assert.Equal(5f + 4 * 2 + 3 + 1, new ResolveService { resolve = { ["Humans"] = 5f } }.GetResolveFor("Humans"));
        }

        [Fact]
        public void HearthHpWithoutDecorationResistanceNeverDropsBelowOne()
        {
            // With a base of -500 and the decorations not counted, the maximum would be negative;
            // it is held at 1 instead.
            Game.Settings.blightConfig.hearthBaseHP = -500;
            Decoration("Gold Statue", 2, 2);
            // Restored in the finally, because every test shares this config entry.
            FCConfig.EnableDecorationResistance.Value = false;
            try { Assert.Equal(1, service.GetHearthMaxHP()); }
            finally { FCConfig.EnableDecorationResistance.Value = true; }
        }

        // The main hearth's level decides; without one, the highest hearth's. Other buildings and a stopped
        // camp (no worker in its workplace) keep the game's factor.
        [Theory]
        [InlineData(true, 5f)]
        [InlineData(false, 10f)]
        public void GatheringAndFarmingProduceByTheHearthLevel(bool mainHearth, float expected)
        {
            // The main hearth candidate is set to level 2 and the other hearth to level 3.
            var hearths = new[] { Building<Hearth>(Game.Model<HearthModel>("Hearth")), Building<Hearth>(Game.Model<HearthModel>("Small Hearth")) };
            (hearths[0].UpgradableState.level, hearths[1].UpgradableState.level) = (2, 3);
            (buildings.Hearths[1], buildings.Hearths[2]) = (hearths[0], hearths[1]);
            if (mainHearth) buildings.MainHearth = hearths[0];
            var calculator = new ProductionCalculator();
            var stopped = Game.Model<CampModel>("Stopped Camp");
            stopped.workplaces = new[] { new WorkplaceModel() };
            // The level 2 main hearth gives 5, and without a main hearth the level 3 hearth gives
            // 10.
            Assert.Equal(expected, calculator.GetProductionFactor(Building<Camp>(Game.Model<CampModel>("Camp"))));
            Assert.Equal(1f, calculator.GetProductionFactor(Building<Workshop>(Game.Model<WorkshopModel>("Workshop"))));
            // A camp with one workplace and no worker gets the game's 0.
            Assert.Equal(0f, calculator.GetProductionFactor(Building<Camp>(stopped)));
        }

        [Fact]
        public void HouseCapacityIsMultipliedInBothOverloads()
        {
            var model = Game.Model<HouseModel>("Shelter");
            model.housingPlaces = 2;
            // 2 places become 20, both for a built house and for the model alone.
            Assert.Equal((20, 20), (service.GetHouseCapacity(Building<House>(model)), service.GetHouseCapacity(model)));
        }

        [Theory]
        [InlineData(3, 10)]
        [InlineData(30, 30)]
        public void TradeRoutesAreRaisedNeverLowered(int game, int expected)
        {
            Effects.tradeRoutes = game;
            // 3 is raised to 10 and 30 is kept, so the patch only sets a floor.
            Assert.Equal(expected, service.GetTradeRoutesAmount());
        }

        void Decoration(string name, int tierOrder, int side)
        {
            var model = Game.Model<DecorationModel>(name);
            // The side is used for both dimensions, so the tile count is the side squared.
            model.tier = Game.Model<DecorationTier>("Tier");
            (model.tier.order, model.size) = (tierOrder, new Vector2Int(side, side));
            // Keys count up from 1 as decorations are added.
            buildings.Decorations[buildings.Decorations.Count + 1] = Building<Decoration>(model);
        }
    }
}
