using System.Linq;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Model;
using Eremite.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace WelroDex.Tests
{
    public class RobotSlotTests
    {
        const string Pipes = "[Mat Processed] Parts";
        Storage warehouse;
        InputService input = new InputService();
        AutomatonModel pump;

        // Game data: two active races, pipes (found by their display name), a pump automaton that takes a workplace.
        public RobotSlotTests()
        {
            Game.Load();
            var pipes = Game.Model<GoodModel>(Pipes);
            pipes.displayName = new LocaText("Pipes");
            Game.Settings.Goods = new[] { Game.Model<GoodModel>("[Mat Raw] Wood"), pipes };
            Game.Settings.Races = new[] { Race("Human"), Race("Beaver") };
            pump = Game.Model<AutomatonModel>("Pump Automaton");
            (pump.behaviour, pump.roundIcon, pump.occupiesWorkplace) = (ActorTaskType.Collector, new Sprite(), true);
            pump.prefab = new GameObject("Pump Automaton").AddComponent<Automaton>();
            Game.Settings.Automatons = new[] { pump };
            warehouse = new GameObject("Warehouse").AddComponent<Storage>();
            Serviceable.StorageService = new StorageService { Main = warehouse };
            (Serviceable.ActorsService, Serviceable.AutomatonsService, Serviceable.InputService) = (new ActorsService(), new AutomatonsService(), input);
        }

        // J20: the races menu of a smelter gets the robot slot last on a ring of 125 with one more position,
        // cleared of the race slot and showing the pump and the robots its pipes pay for; a click puts one
        // robot of the smelter's behaviour in a free workplace, charges 2 pipes and closes the menu.
        [Fact]
        public void RobotSlotIsAddedToTheRingAndAClickSpawnsOneRobotForTwoPipes()
        {
            var smelter = Building<Workshop>(Game.Model<WorkshopModel>("Smelter"), 3, ActorTaskType.Work);
            warehouse.Goods.Add(Pipes, 5);
            var menu = Menu(3);
            menu.SetUp(smelter, 0);
            var robot = menu.transform.Find("RobotSlot");
            Assert.Equal(new[] { (0f, 125f), (125f, 0f), (0f, -125f), (-125f, 0f) },
                menu.transform.Cast<Transform>().Select(t => ((RectTransform)t).anchoredPosition).Select(p => ((float)System.Math.Round(p.x), (float)System.Math.Round(p.y))));
            Assert.Null(robot.GetComponent<RacesMenuSlot>());
            Assert.False(robot.Find("Content/LeftTagIcon").gameObject.activeSelf);
            Assert.Same(pump.roundIcon, robot.Find("Content/Mask/Icon").GetComponent<Image>().sprite);
            warehouse.Goods.Add(Pipes, 2);
            UnityEngine.Frames.Step(1);
            Assert.Equal("3", robot.Find("Content/Counter").GetComponent<TMP_Text>().text);
            FCConfig.RobotDeployPartsCost.Value = 0;
            try
            {
                UnityEngine.Frames.Step(1);
                Assert.Equal("∞", robot.Find("Content/Counter").GetComponent<TMP_Text>().text);
            }
            finally { FCConfig.RobotDeployPartsCost.Value = 2; }

            robot.GetComponent<Button>().onClick.Invoke();

            var spawned = (Automaton)Serviceable.ActorsService.GetActor(smelter.Workers[0]);
            Assert.Equal(ActorTaskType.Work, spawned.state.behaviour);
            Assert.NotNull(spawned.Brain);
            Assert.Equal(new[] { spawned.Id, 0, 0 }, smelter.Workers);
            Assert.Equal(5, warehouse.GetAmount(Pipes));
            Assert.False(menu.gameObject.activeSelf);
        }

        // Too few pipes: a Shift-click with fewer pipes than one robot costs spawns and charges nothing.
        [Fact]
        public void ShiftClickWithTooFewPipesSpawnsNothing()
        {
            var smelter = Building<Workshop>(Game.Model<WorkshopModel>("Smelter"), 3, ActorTaskType.Work);
            warehouse.Goods.Add(Pipes, 1);
            input.Held.Add(MB.InputConfig.InputModifierMore);
            var menu = Menu(2);
            menu.SetUp(smelter, 0);

            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();

            Assert.Equal(new[] { 0, 0, 0 }, smelter.Workers);
            Assert.Equal(1, warehouse.GetAmount(Pipes));
        }

        // The menu last set up for workplace 3 is where a Shift-click starts: it goes round from there and
        // stops when the pipes run out (9 pipes pay for 4 robots; one robot slot after two set-ups).
        [Fact]
        public void ShiftClickFillsFreeWorkplacesFromTheRememberedSlotAsFarAsPipesPay()
        {
            var smelter = Building<Workshop>(Game.Model<WorkshopModel>("Smelter"), 6, ActorTaskType.Work);
            smelter.Workers[0] = 99;
            warehouse.Goods.Add(Pipes, 9);
            input.Held.Add(MB.InputConfig.InputModifierMore);
            var menu = Menu(2);
            menu.SetUp(smelter, 1);
            menu.SetUp(smelter, 3);
            Assert.Single(menu.GetComponentsInChildren<RobotMenuSlot>(true));

            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();

            Assert.Equal(new[] { true, true, false, true, true, true }, smelter.Workers.Select(w => w > 0));
            Assert.Equal(1, warehouse.GetAmount(Pipes));
        }

        // A collector's robot comes from the automatons service with the model's behaviour; a click with
        // fewer pipes than a robot costs spawns and charges nothing.
        [Fact]
        public void CollectorClickSpawnsThroughTheServiceAndAShortStockSpawnsNothing()
        {
            var camp = Building<Camp>(Game.Model<CampModel>("Camp"), 2, ActorTaskType.None);
            warehouse.Goods.Add(Pipes, 3);
            var menu = Menu(2);
            menu.SetUp(camp, 0);

            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();
            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();

            Assert.Equal(ActorTaskType.Collector, ((Automaton)Serviceable.ActorsService.GetActor(camp.Workers[0])).state.behaviour);
            Assert.Equal(new[] { true, false }, camp.Workers.Select(w => w > 0));
            Assert.Equal(1, warehouse.GetAmount(Pipes));
        }

        // An automaton that takes no workplace goes to the loose list, one per click while the pipes pay for
        // it, with Shift or without.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AutomatonWithoutWorkplaceIsAddedLoose(bool shift)
        {
            pump.occupiesWorkplace = false;
            var smelter = Building<Workshop>(Game.Model<WorkshopModel>("Smelter"), 2, ActorTaskType.Work);
            warehouse.Goods.Add(Pipes, 3);
            if (shift) input.Held.Add(MB.InputConfig.InputModifierMore);
            var menu = Menu(2);
            menu.SetUp(smelter, 0);

            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();
            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();

            Assert.Single(smelter.ProductionBuildingState.looseAutomatons);
            Assert.Equal(new[] { 0, 0 }, smelter.Workers);
            Assert.Equal(1, warehouse.GetAmount(Pipes));
        }

        // A workshop whose profession has no behaviour and a building that is no workshop, institution or
        // collector get only the race slots on the ring.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BuildingThatTakesNoRobotGetsOnlyTheRing(bool workshop)
        {
            ProductionBuilding building = workshop ? Building<Workshop>(Game.Model<WorkshopModel>("Smelter"), 2, ActorTaskType.None) : Building<Farm>(Game.Model<FarmModel>("Farm"), 2, ActorTaskType.Work);
            var menu = Menu(2);
            menu.SetUp(building, 0);

            Assert.Null(menu.transform.Find("RobotSlot"));
            Assert.Equal(-125f, ((RectTransform)menu.transform.GetChild(1)).anchoredPosition.y, 3);
        }

        static RaceModel Race(string name)
        {
            var race = Game.Model<RaceModel>(name);
            race.isActive = true;
            return race;
        }

        static T Building<T>(BuildingModel model, int workplaces, ActorTaskType behaviour) where T : ProductionBuilding
        {
            model.workplaces = new WorkplaceModel[workplaces];
            model.Profession = Game.Model<ProfessionModel>("Worker");
            model.Profession.behaviour = behaviour;
            var building = new GameObject("Building").AddComponent<T>();
            var state = building.CreateState();
            state.id = Serviceable.StateService.GetUniqueId();
            building.SetUp(model, state);
            return building;
        }

        // Race slots as the game's menu holds them: a button with Content (Mask/Icon, Counter, tag icons) and an EmptyMarker.
        static RacesMenu Menu(int slots)
        {
            var menu = new GameObject("Races Menu", typeof(RectTransform)).AddComponent<RacesMenu>();
            for (int i = 0; i < slots; i++)
            {
                var slot = Child(menu.transform, "Slot");
                slot.AddComponent<Button>();
                slot.AddComponent<RacesMenuSlot>();
                var content = Child(slot.transform, "Content").transform;
                Child(Child(content, "Mask").transform, "Icon").AddComponent<Image>();
                Child(content, "Counter").AddComponent<TextMeshProUGUI>();
                Child(content, "LeftTagIcon").AddComponent<Image>();
                Child(content, "RightTagIcon").AddComponent<Image>();
                Child(slot.transform, "EmptyMarker");
            }
            return menu;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
