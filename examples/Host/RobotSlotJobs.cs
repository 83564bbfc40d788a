// J20: the robot slot of the races menu, run from the host on made-up game data.
using System;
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

partial class Program
{
    static void RunRobotSlotJobs()
    {
        var settings = MB.Settings;
        var (goods, automatons, races) = (settings.Goods, settings.Automatons, settings.Races);
        var (storage, actors, automatonsService, input) = (Serviceable.StorageService, Serviceable.ActorsService, Serviceable.AutomatonsService, Serviceable.InputService);
        var warehouse = new GameObject("J20 Warehouse").AddComponent<Storage>();
        warehouse.Goods.Add("[Mat Processed] Parts", 9);
        var shift = new InputService();
        Serviceable.StorageService = new StorageService { Main = warehouse };
        (Serviceable.ActorsService, Serviceable.AutomatonsService, Serviceable.InputService) = (new ActorsService(), new AutomatonsService(), shift);
        RacesMenu menu = null;
        try
        {
            // Pipes, two active races of three, a pump automaton (a collector by its model) and a smelter whose profession works.
            var pipes = Model<GoodModel>("[Mat Processed] Parts");
            pipes.displayName = new LocaText("Pipes");
            settings.Goods = goods.Append(pipes).ToArray();
            settings.Races = new[] { J20Race("Human", true), J20Race("Beaver", true), J20Race("Lizard", false) };
            var pump = Model<AutomatonModel>("Pump Automaton");
            (pump.behaviour, pump.roundIcon, pump.occupiesWorkplace) = (ActorTaskType.Collector, new Sprite { name = "Pump Round Icon" }, true);
            pump.prefab = new GameObject("Pump Automaton").AddComponent<Automaton>();
            settings.Automatons = new[] { pump };
            var profession = Model<ProfessionModel>("Smelter Worker");
            profession.behaviour = ActorTaskType.Work;
            var smelter = J20Building<Workshop>(Model<WorkshopModel>("Smelter"), 6, profession);

            // Opened for workplace 3: three race slots and the robot slot on a ring of four.
            menu = J20Menu(3);
            menu.SetUp(smelter, 3);
            var robotSlot = menu.transform.Find("RobotSlot");
            var counter = robotSlot.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Counter");
            string shown = counter.text;
            warehouse.Goods.Add(pipes.Name, 2);
            Frames.Step(1);
            Console.WriteLine($"J20 robot slot: ring {string.Join(" ", menu.GetComponentsInChildren<RectTransform>(true).Where(t => t.transform.parent == menu.transform).Select(t => $"{t.name}({Math.Round(t.anchoredPosition.x) + 0},{Math.Round(t.anchoredPosition.y) + 0})"))}, " +
                $"race slot component={robotSlot.GetComponent<RacesMenuSlot>() != null}, tag icons shown={robotSlot.Find("Content/LeftTagIcon").gameObject.activeSelf}/{robotSlot.Find("Content/RightTagIcon").gameObject.activeSelf}, " +
                $"icon={robotSlot.Find("Content/Mask/Icon").GetComponent<Image>().sprite.name}, robots payable {shown} at 9 pipes, {counter.text} after 2 more");

            // A click puts one robot in the first free workplace; a Shift-click from workplace 3 fills as far as pipes pay.
            robotSlot.GetComponent<Button>().onClick.Invoke();
            var first = (Automaton)Serviceable.ActorsService.GetActor(smelter.Workers[0]);
            string afterClick = $"workers {string.Join(",", smelter.Workers)}, behaviour {first.state.behaviour}, brain={first.Brain != null}, pipes {warehouse.GetAmount(pipes.Name)} of 11, menu open={menu.gameObject.activeSelf}";
            shift.Held.Add(MB.InputConfig.InputModifierMore);
            menu.SetUp(smelter, 3);
            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();
            Console.WriteLine($"J20 click: {afterClick}; Shift-click from workplace 3: workers {string.Join(",", smelter.Workers)}, pipes {warehouse.GetAmount(pipes.Name)}");

            // Too few pipes for a Shift-click; a camp gets its robot from the automatons service; a farm takes none.
            var camp = J20Building<Camp>(Model<CampModel>("Woodcutters Camp"), 2, null);
            menu.SetUp(camp, 0);
            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();
            int campRobots = camp.Workers.Count(w => w > 0);
            shift.Held.Clear();
            menu.SetUp(camp, 1);
            menu.transform.Find("RobotSlot").GetComponent<Button>().onClick.Invoke();
            var campRobot = (Automaton)Serviceable.ActorsService.GetActor(camp.Workers[0]);
            Console.WriteLine($"J20 too few pipes: Shift-click in the camp at 1 pipe spawned {campRobots} robots; a click there spawned {camp.Workers.Count(w => w > 0)} robot ({campRobot.state.behaviour}) and took the last pipe, pipes left {warehouse.GetAmount(pipes.Name)}; " +
                $"a farm's menu has a robot slot={J20FarmMenuHasRobot(menu)}");
        }
        finally
        {
            if (menu != null) UnityEngine.Object.Destroy(menu.gameObject);
            (settings.Goods, settings.Automatons, settings.Races) = (goods, automatons, races);
            (Serviceable.StorageService, Serviceable.ActorsService, Serviceable.AutomatonsService, Serviceable.InputService) = (storage, actors, automatonsService, input);
        }
    }

    static RaceModel J20Race(string name, bool active)
    {
        var race = Model<RaceModel>(name);
        (race.isActive, race.icon) = (active, new Sprite { name = name + " Icon" });
        return race;
    }

    static T J20Building<T>(BuildingModel model, int workplaces, ProfessionModel profession) where T : ProductionBuilding
    {
        (model.workplaces, model.Profession) = (new WorkplaceModel[workplaces], profession);
        var building = new GameObject(model.name).AddComponent<T>();
        var state = building.CreateState();
        state.id = Serviceable.StateService.GetUniqueId();
        building.SetUp(model, state);
        return building;
    }

    // A races menu with its race slots: each a button with Content (Mask/Icon, Counter, tag icons) and an EmptyMarker.
    static RacesMenu J20Menu(int slots)
    {
        var menu = new GameObject("Races Menu", typeof(RectTransform)).AddComponent<RacesMenu>();
        for (int i = 0; i < slots; i++)
        {
            var slot = J20Child(menu.transform, "Slot " + i);
            slot.AddComponent<Button>();
            slot.AddComponent<RacesMenuSlot>();
            var content = J20Child(slot.transform, "Content").transform;
            J20Child(J20Child(content, "Mask").transform, "Icon").AddComponent<Image>();
            J20Child(content, "Counter").AddComponent<TextMeshProUGUI>();
            J20Child(content, "LeftTagIcon").AddComponent<Image>();
            J20Child(content, "RightTagIcon").AddComponent<Image>();
            J20Child(slot.transform, "EmptyMarker");
        }
        return menu;
    }

    static GameObject J20Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static bool J20FarmMenuHasRobot(RacesMenu menu)
    {
        menu.SetUp(J20Building<Farm>(Model<FarmModel>("Farm"), 2, null), 0);
        return menu.transform.Find("RobotSlot") != null;
    }
}
