/*
 * Checks the Shift-copy of a workshop: the source kitchen is set up, the copy button arms it as a
 * template, and a second kitchen placed and finished afterwards takes over its recipe settings,
 * workers, automaton and upgrades. Source wires fresh services into Serviceable and builds the
 * staffed kitchen. Copy presses the button, places the copy, steps a frame and finishes
 * construction. Seat turns a worker id into a race or automaton model name so that seats can be
 * compared. Each part has its own config entry, which With sets and restores.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Characters.Villagers;
using Eremite.Controller.Buildings;
using Eremite.Model;
using Eremite.Services;
using Eremite.View.HUD;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J21: a Shift-copy takes the source's recipes, workers, automatons and upgrades.
    public class SuperCopyTests
    {
        // A kitchen at work: changed recipe settings and ticks, upgrade paths picked, a busy human
        // in workplace 0, a clay automaton in 1 and a busy beaver in 2; one idle villager of each race.
        // The plug-in keeps its armed template, so the clock first jumps past any earlier one.
        Workshop source;
        WorkshopModel model;
        /// <summary>
        /// Kept so that the asserts can look villagers up by id after Source.
        /// </summary>
        VillagersService villagers = new VillagersService();
        Storage warehouse;
        /// <summary>
        /// The beaver seated in workplace 2 of the source, used to check whether a reassign moved
        /// it.
        /// </summary>
        Villager busyBeaver;

        public SuperCopyTests() => Game.Load();

        Workshop Source(bool idleBeaver = true)
        {
            // Jumping 1000 s puts any template armed by an earlier test outside the 120 s window.
            Time.realtimeSinceStartup += 1000f;
            var pipe = Game.Model<GoodModel>("[Mat Processed] Pipe");
            pipe.displayName = new LocaText("Pipe");
            var clay = Game.Model<AutomatonModel>("Clay Automaton");
            // The clay automaton takes up a workplace and has a prefab, so it can be spawned into
            // a seat.
            clay.occupiesWorkplace = true;
            clay.prefab = new GameObject("Clay Automaton").AddComponent<Automaton>();
            Game.Settings.Goods = new[] { pipe };
            Game.Settings.Automatons = new[] { Game.Model<AutomatonModel>("Pump Automaton"), clay };
            Game.Settings.DefaultProfession = null;
            warehouse = new GameObject("Warehouse").AddComponent<Storage>();
            // 5 pipes in the main storage pay for copied automatons, so one copy at a cost of 2
            // leaves 3.
            warehouse.Goods.Add("[Mat Processed] Pipe", 5);
            Serviceable.StorageService = new StorageService { Main = warehouse };
            // An existing StateService is kept, and one is created only when none is set.
            Serviceable.StateService ??= new StateService();
            Serviceable.BuildingsService = new BuildingsService();
            Serviceable.MapService = new MapService();
            Serviceable.VillagersService = villagers;
            Serviceable.ActorsService = new ActorsService();
            Serviceable.AutomatonsService = new AutomatonsService();

            model = Kitchen("Field Kitchen");
            source = (Workshop)new BuildingRequest(model, new FieldsPlanner(), null).Place(new Vector2Int(0, 0));
            // Recipe 0 gets settings a fresh kitchen would not have: inactive, priority 3, a local
            // limit of 40, its first ingredient at priority 2 and the second disallowed. The
            // upgrades are level 2 with option 1 of the first level and option 0 of the second.
            var skewers = source.state.recipes[0];
            (skewers.active, skewers.prio, skewers.limit, skewers.isLimitLocal) = (false, 3, 40, true);
            (skewers.ingredients[0][0].priority, skewers.ingredients[0][1].allowed) = (2, false);
            (source.UpgradableState.level, source.UpgradableState.upgrades[0][1], source.UpgradableState.upgrades[1][0]) = (2, true, true);
            RaceModel human = Game.Model<RaceModel>("Human"), beaver = Game.Model<RaceModel>("Beaver");
            // The human is seated in workplace 0, then the clay automaton is added, then the
            // beaver goes into workplace 2.
            villagers.SetProfession(villagers.SpawnNewVillager(human), source.Profession, source, 0, true);
            Serviceable.AutomatonsService.SpawnNewAutomaton(clay, source);
            villagers.SetProfession(busyBeaver = villagers.SpawnNewVillager(beaver), source.Profession, source, 2, true);
            // Idle villagers for the copy to take: always one human, and one beaver unless
            // idleBeaver is false.
            villagers.SpawnNewVillager(human);
            if (idleBeaver) villagers.SpawnNewVillager(beaver);
            return source;
        }

        static WorkshopModel Kitchen(string name)
        {
            var m = Game.Model<WorkshopModel>(name);
            m.Profession = Game.Model<ProfessionModel>("Cook");
            // Three workplaces, and two levels of two options each, so the upgrades flatten to
            // four flags.
            m.workplaces = new[] { new WorkplaceModel(), new WorkplaceModel(), new WorkplaceModel() };
            m.levels = new[] { new BuildingLevelModel { options = 2 }, new BuildingLevelModel { options = 2 } };
            m.recipes = new[] { Game.Model<RecipeModel>("Skewers"), Game.Model<RecipeModel>("Porridge") };
            // Recipe 0 has one ingredient slot with two alternatives, which is where the priority
            // and allowed flags are changed.
            m.recipes[0].requiredGoods = new[] { new[] { new Good("Meat", 2), new Good("Insects", 2) } };
            m.recipes[1].requiredGoods = new[] { new[] { new Good("Grain", 2) } };
            m.prefab = new GameObject(name).AddComponent<Workshop>();
            return m;
        }

        // Copy the source (the Shift-copy button), place the copy a frame later and finish it.
        Workshop Copy(WorkshopModel of = null, float wait = 0f)
        {
            // The button arms the source as a template, and wait then moves the clock on before
            // the copy is placed.
            new GameObject("Buildings Input").AddComponent<BuildingsInputController>().TryToCopy(source);
            Time.realtimeSinceStartup += wait;
            of ??= model;
            var copy = (Workshop)new BuildingRequest(of, new FieldsPlanner(), null).Place(new Vector2Int(5, 0));
            // The copy's settings arrive a frame after placing, so a frame runs before
            // construction is finished.
            Frames.Step(1);
            copy.FinishConstruction();
            return copy;
        }

        /// <summary>
        /// Null when neither a villager nor an automaton has the id, which is how empty seats show
        /// in the asserts.
        /// </summary>
        string Seat(int id) => villagers.GetVillager(id)?.Race ?? (Serviceable.ActorsService.GetActor(id) as Automaton)?.state.model;

        static void With<T>(ConfigEntry<T> entry, T value, Action body)
        {
            T old = entry.Value;
            entry.Value = value;
            // The old value comes back even if the body throws.
            try { body(); } finally { entry.Value = old; }
        }

        [Fact]
        public void CopyTakesRecipesIdleWorkersAutomatonAndAfterConstructionUpgrades()
        {
            Source();
            new GameObject("Buildings Input").AddComponent<BuildingsInputController>().TryToCopy(source);
            // The copy is created directly and not placed yet, so two frames later its automaton
            // seat is still empty.
            var copy = (Workshop)new BuildingRequest(model, null, null).CreateBuilding(model);
            Frames.Step(2);
            Assert.Equal(0, copy.Workers[1]);
            copy.SetPosition(new Vector3(5f, 0f, 0f));
            // Placing is finished by hand here, and one frame later the recipes, workers and
            // automaton have been copied.
            copy.ManualPlacingFinished();
            Frames.Step(1);
            var r = copy.state.recipes[0];
            Assert.Equal((false, 3, 40, true), (r.active, r.prio, r.limit, r.isLimitLocal));
            // The first ingredient keeps priority 2 and the second is disallowed, as in the
            // source, and recipe 1 keeps its default active flag.
            Assert.Equal((2, true, 0, false), (r.ingredients[0][0].priority, r.ingredients[0][0].allowed, r.ingredients[0][1].priority, r.ingredients[0][1].allowed));
            Assert.True(copy.state.recipes[1].active);
            Assert.Equal(new[] { "Human", "Clay Automaton", "Beaver" }, copy.Workers.Select(Seat));
            // Workers come from idle villagers and a new automaton, so the copy shares no id with
            // the source.
            Assert.DoesNotContain(copy.Workers, id => source.Workers.Contains(id));
            // 5 pipes less the 2 the automaton cost.
            Assert.Equal(3, warehouse.Goods.GetAmount("[Mat Processed] Pipe"));
            // The upgrades wait until construction finishes.
            Assert.Equal(0, copy.UpgradableState.level);

            int robot = copy.Workers[1];
            // The automaton's seat is cleared before finishing, and the last assert shows that
            // finishing puts it back.
            copy.Workers[1] = 0;
            copy.FinishConstruction();
            Assert.Equal(2, copy.UpgradableState.level);
            // Flattened level by level: option 1 of the first level and option 0 of the second, as
            // picked in the source.
            Assert.Equal(new[] { false, true, true, false }, copy.UpgradableState.upgrades.SelectMany(l => l));
            Assert.Equal(robot, copy.Workers[1]);
        }

        [Theory]
        [InlineData("SuperCopyRecipes")]
        [InlineData("SuperCopyWorkers")]
        [InlineData("SuperCopyRobots")]
        [InlineData("SuperCopyUpgrades")]
        public void AnOptionOffLeavesItsPartAsTheGameMadeIt(string option)
        {
            // The entry is looked up by field name, so each case turns off exactly one part.
            var entry = (ConfigEntry<bool>)typeof(FCConfig).GetField(option).GetValue(null);
            With(entry, false, () =>
            {
                Source();
                var copy = Copy();
                // Priority 3 reaches the copy unless recipe copying is off.
                Assert.Equal(option != "SuperCopyRecipes", copy.state.recipes[0].prio == 3);
                // With workers off, the human and beaver seats stay empty but the automaton is
                // still seated; with robots off, only seat 1 stays empty.
                Assert.Equal(option == "SuperCopyWorkers" ? new string[] { null, "Clay Automaton", null }
                    : option == "SuperCopyRobots" ? new[] { "Human", null, "Beaver" } : new[] { "Human", "Clay Automaton", "Beaver" },
                    copy.Workers.Select(Seat));
                Assert.Equal(option == "SuperCopyUpgrades" ? 0 : 2, copy.UpgradableState.level);
            });
        }

        // A copy of another model takes nothing, and neither does one placed after the 120 s arm window.
        [Theory]
        [InlineData(true, 0f)]
        [InlineData(false, 121f)]
        public void AForeignOrExpiredTemplateTakesNothing(bool otherModel, float wait)
        {
            Source();
            // Camp Kitchen is a different model, and 121 s is past the 120 s window.
            var copy = Copy(otherModel ? Kitchen("Camp Kitchen") : model, wait);
            // Recipe 0 still active, every seat 0 and level 0: the copy is a plain new kitchen.
            Assert.True(copy.state.recipes[0].active);
            Assert.All(copy.Workers, id => Assert.Equal(0, id));
            Assert.Equal(0, copy.UpgradableState.level);
        }

        // The copied automaton costs RobotDeployPartsCost (2) pipes while RobotCopyCostsParts is on; too few leave its seat empty.
        [Theory]
        [InlineData(true, 1, false, 1)]
        [InlineData(false, 0, true, 0)]
        public void TheCopiedAutomatonNeedsItsPipes(bool costs, int pipes, bool seated, int pipesLeft)
        {
            With(FCConfig.RobotCopyCostsParts, costs, () =>
            {
                Source();
                // The storage is emptied and then refilled with the case's pipe count.
                warehouse.Goods.goods.Clear();
                if (pipes > 0) warehouse.Goods.Add("[Mat Processed] Pipe", pipes);
                var copy = Copy();
                // With the cost on, 1 pipe is below the 2 needed, so the seat stays empty and the
                // pipe stays in storage. With the cost off, the automaton is seated even with no
                // pipes.
                Assert.Equal(seated ? "Clay Automaton" : null, Seat(copy.Workers[1]));
                Assert.Equal(pipesLeft, warehouse.Goods.GetAmount("[Mat Processed] Pipe"));
            });
        }

        // No idle beaver: only CopyWorkersReassign takes the busy one, released from the source first;
        // a race with nobody left leaves its workplace empty.
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void AShortRaceTakesABusyVillagerOnlyWithReassign(bool reassign, bool nobody)
        {
            With(FCConfig.CopyWorkersReassign, reassign, () =>
            {
                // The only beaver is the busy one in workplace 2 of the source.
                Source(idleBeaver: false);
                // Removing the race list leaves no beaver to find at all.
                if (nobody) villagers.Races.Remove("Beaver");
                var copy = Copy();
                bool taken = reassign && !nobody;
                // When the beaver is taken it moves: the copy's seat gets its id and the source's
                // seat drops to 0.
                Assert.Equal(taken ? busyBeaver.Id : 0, copy.Workers[2]);
                Assert.Equal(taken ? 0 : busyBeaver.Id, source.Workers[2]);
                // The idle human fills seat 0 in every case.
                Assert.Equal("Human", Seat(copy.Workers[0]));
            });
        }

        // Beavers in workplaces 0 and 2 and one idle beaver listed first: the idle one takes one seat of
        // the copy and a busy one from the source the other, never the same villager twice.
        [Fact]
        public void AReassignedWorkerIsNeverOneAlreadySeatedInTheCopy()
        {
            Source(idleBeaver: false);
            var beaver = Game.Model<RaceModel>("Beaver");
            // The human in source seat 0 is released so that a second beaver can take that seat.
            villagers.ReleaseFromProfession(villagers.GetVillager(source.Workers[0]), true);
            var second = villagers.SpawnNewVillager(beaver);
            villagers.SetProfession(second, source.Profession, source, 0, true);
            var idle = villagers.SpawnNewVillager(beaver);
            // Reversing the race list brings the idle beaver, spawned last, to the front.
            villagers.Races["Beaver"].Reverse();
            var copy = Copy();
            // Copy seat 0 gets the idle beaver, and seat 2 gets the beaver from source seat 0
            // rather than the idle one a second time.
            Assert.Equal((idle.Id, second.Id), (copy.Workers[0], copy.Workers[2]));
            // Source seat 0 is emptied because its beaver was reassigned to the copy.
            Assert.Equal(0, source.Workers[0]);
        }
    }
}
