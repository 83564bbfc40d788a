// J19: the Town Hall and its recruit window, run from the host on made-up game data.
using System;
using System.Linq;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

partial class Program
{
    static void RunTownHallJobs()
    {
        var settings = MainController.Instance.Settings;
        var (races, goods, construction, villagers) = (settings.Races, settings.Goods, Serviceable.ConstructionService, Serviceable.VillagersService);
        var amber = settings.GetGood("[Valuable] Amber");
        var warehouse = (Serviceable.StorageService as StorageService).Main;
        int amberBefore = warehouse.Goods.GetAmount(amber.Name);
        var canvas = new GameObject("HUD Canvas").AddComponent<Canvas>();
        var gameText = new GameObject("Game Label").AddComponent<TextMeshProUGUI>();
        gameText.font = Model<TMP_FontAsset>("Game Font");
        try
        {
            // The Town Hall as registered at load and synced on the API's tick.
            ATS_API.Buildings.BuildingManager.Tick();
            var hall = (InstitutionModel)settings.Buildings.First(b => b.displayName?.Text == "Town Hall");
            string zh = MB.Texts[(SystemLanguage.ChineseSimplified, hall.displayName.key)];
            Serviceable.ConstructionService = new ConstructionService();
            Console.WriteLine($"J19 Town Hall: {hall.Name} \"{hall.displayName.Text}\"/\"{zh}\", {hall.category}, {hall.size} {hall.fieldType}, "
                + $"cost {string.Join(",", hall.requiredGoods.Select(g => g.amount + " " + g.name))}, order {hall.order}, prefab={hall.prefab?.name ?? "none"} (Holy Temple's: {settings.GetBuilding("Holy Temple").prefab?.name ?? "none"}), icon={hall.icon?.name}, "
                + $"in pool={Serviceable.GameContentService.State.buildings.Contains(hall.Name)}, in shop={Serviceable.ConstructionService.ShouldShowInShop(hall)}, "
                + $"unlocked={Serviceable.GameContentService.IsUnlocked(hall)}");

            // Three races (one inactive), an Amber icon; the Town Hall's panel and another building's panel.
            settings.Races = new[] { Race("Human", "Humans", 2, true), Race("Lizard", "Lizards", 0, false), Race("Beaver", "Beavers", 1, true) };
            amber.icon = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f);
            amber.icon.name = "Amber icon";
            var panel = new GameObject("Building Panel").AddComponent<BuildingPanel>();
            var townHall = new GameObject("Town Hall").AddComponent<Institution>();
            townHall.SetUp(hall, townHall.CreateState());
            var temple = new GameObject("Holy Temple").AddComponent<Institution>();
            temple.SetUp(settings.GetBuilding("Holy Temple"), temple.CreateState());
            panel.SetUpBuilding(townHall);
            panel.SetUpBuilding(townHall);
            Transform root = canvas.transform.Find("FC_TownHall_Root"), window = root?.Find("Window");
            var cards = window.GetComponentsInChildren<LayoutElement>().Where(e => e.name.StartsWith("Card_")).Select(e => e.transform).ToList();
            var texts = window.GetComponentsInChildren<TMP_Text>();
            Console.WriteLine($"J19 panel: windows={canvas.transform.childCount}, title \"{window.Find("Title").GetComponent<TMP_Text>().text}\", close button={window.Find("Close").GetComponent<Button>() != null}, "
                + $"cards={string.Join(" ", cards.Select(c => $"[{c.GetComponentsInChildren<TMP_Text>()[0].text} icon={c.Find("AvatarBox/Avatar").GetComponent<Image>().sprite?.name} "
                + $"price {c.Find("Price/PriceText").GetComponent<TMP_Text>().text} {c.Find("Price/AmberIcon").GetComponent<Image>().sprite?.name} button={c.Find("Recruit").GetComponent<Button>() != null}]"))}, "
                + $"procedural backdrop={window.Find("Backdrop").GetComponent<Image>().sprite?.texture.width == 32}, font={string.Join(",", texts.Select(t => t.font?.name).Distinct())}");

            // Recruit clicks: with 5 Amber, then with 1.
            Serviceable.VillagersService = new VillagersService();
            warehouse.Goods.Remove(amber.Name, amberBefore);
            warehouse.Goods.Add(amber.Name, 5);
            var status = window.Find("Status")?.GetComponent<TMP_Text>();
            var beaverButton = cards[0].Find("Recruit").GetComponent<Button>();
            beaverButton.onClick.Invoke();
            int amberLeft = warehouse.Goods.GetAmount(amber.Name), beavers = Serviceable.VillagersService.Races["Beaver"].Count;
            string shown = status?.text;
            warehouse.Goods.Remove(amber.Name, 2);
            beaverButton.onClick.Invoke();
            Console.WriteLine($"J19 recruit click: Amber 5 -> {amberLeft}, Beaver villagers {beavers}, shows \"{shown}\"; with 1 Amber: Amber {warehouse.Goods.GetAmount(amber.Name)}, "
                + $"Beaver villagers {Serviceable.VillagersService.Races["Beaver"].Count}, shows \"{status?.text}\"");

            window.Find("Close").GetComponent<Button>().onClick.Invoke();
            int afterClose = canvas.transform.childCount;
            panel.SetUpBuilding(temple);
            Console.WriteLine($"J19 close: windows={afterClose}; Holy Temple panel: windows={canvas.transform.childCount}");
            foreach (var go in Serviceable.VillagersService.Races["Beaver"].Select(v => v.gameObject).Concat(new[] { panel.gameObject, townHall.gameObject, temple.gameObject }))
                UnityEngine.Object.Destroy(go);
        }
        finally
        {
            (settings.Races, settings.Goods, Serviceable.ConstructionService, Serviceable.VillagersService) = (races, goods, construction, villagers);
            amber.icon = null;
            warehouse.Goods.Remove(amber.Name, warehouse.Goods.GetAmount(amber.Name));
            if (amberBefore > 0) warehouse.Goods.Add(amber.Name, amberBefore);
            UnityEngine.Object.Destroy(canvas.gameObject);
            UnityEngine.Object.Destroy(gameText.gameObject);
        }
    }

    static RaceModel Race(string name, string displayName, int order, bool active)
    {
        var race = Model<RaceModel>(name);
        race.displayName = new LocaText("Race_" + name);
        MB.Texts[(SystemLanguage.English, race.displayName.key)] = displayName;
        race.icon = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 100f);
        race.icon.name = name + " icon";
        (race.order, race.isActive) = (order, active);
        return race;
    }
}
