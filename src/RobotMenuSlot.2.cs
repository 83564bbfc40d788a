using System;
using System.Collections.Generic;
using System.Reflection;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Controller;
using Eremite.Model;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Eremite.GameMB;

namespace WelroDex;

/// <summary>
/// A slot in the races menu that spends pipes from main storage to place an automaton in the
/// building the menu was opened for.
/// </summary>
public class RobotMenuSlot : MonoBehaviour
{
    private static int PartsCost => FCConfig.RobotDeployPartsCost.Value;

    private RacesMenu menu;
    private Building building;
    private Image iconImage;
    private TMP_Text counterText;
    private Button button;
    private bool iconResolved = false;

    public void SetUp(RacesMenu menu)
    {
        this.menu = menu;
        // The building comes from a private RacesMenu field. If that field is missing, building is
        // null, the button stays disabled and a click only closes the menu.
        building = ReadPrivateField(menu, "building") as Building;

        iconImage = FindImage(transform, "Content/Mask/Icon", "Icon");
        counterText = FindText(transform, "Content/Counter", "Counter");
        button = GetComponentInChildren<Button>();

        if (button != null)
        {
            // Clearing first means a click runs only OnRobotClicked, and repeated SetUp calls do
            // not stack handlers.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(OnRobotClicked);
        }

        iconResolved = false;
        TrySetIcon();
        UpdateCounter();
    }

    /// <summary>
    /// Refreshes every frame while the menu is shown, and keeps retrying the icon until a sprite is
    /// found.
    /// </summary>
    private void Update()
    {
        if (menu != null && menu.gameObject.activeInHierarchy)
        {
            UpdateCounter();
            if (!iconResolved)
            {
                TrySetIcon();
            }
        }
    }

    private void TrySetIcon()
    {
        try
        {
            if (iconImage == null)
                return;

            AutomatonModel pump = ResolvePumpAutomaton();
            if (pump == null)
                return;

            Sprite sprite = pump.roundIcon != null ? pump.roundIcon : pump.icon;

            if (sprite == null)
                return;

            iconImage.sprite = sprite;
            iconImage.material = null;
            iconResolved = true;
        }
        catch (Exception)
        {
        }
    }

    private void UpdateCounter()
    {
        if (counterText != null)
        {
            int parts = GetAvailableParts();
            // Integer division gives whole robots, so 7 pipes at a cost of 2 shows 3.
            counterText.text = (parts / PartsCost).ToString();
        }

        // Enables the button for the same building kinds that OnRobotClicked can place a robot in.
        if (button != null)
            button.interactable = building is ProductionBuilding prod
                && (prod is IWorkshop || prod is ICollector || prod is Institution);

        // Clearing the material each frame keeps the icon on Unity's default UI material.
        if (iconImage != null)
            iconImage.material = null;
    }

    /// <summary>
    /// Tries the exact child path first, then the first descendant with the fallback name,
    /// including inactive ones.
    /// </summary>
    private static Image FindImage(Transform root, string path, string fallbackName)
    {
        var t = root != null ? root.Find(path) : null;
        var img = t != null ? t.GetComponent<Image>() : null;
        if (img != null)
            return img;

        if (root == null)
            return null;

        foreach (var candidate in root.GetComponentsInChildren<Image>(true))
        {
            if (candidate.gameObject.name == fallbackName)
                return candidate;
        }
        return null;
    }

    private static TMP_Text FindText(Transform root, string path, string fallbackName)
    {
        var t = root != null ? root.Find(path) : null;
        var txt = t != null ? t.GetComponent<TMP_Text>() : null;
        if (txt != null)
            return txt;

        if (root == null)
            return null;

        foreach (var candidate in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (candidate.gameObject.name == fallbackName)
                return candidate;
        }
        return null;
    }

    private void OnRobotClicked()
    {
        try
        {
            if (!(building is ProductionBuilding prod))
            {
                CloseMenu();
                return;
            }

            AutomatonModel pump = ResolvePumpAutomaton();

            if (pump == null)
            {
                CloseMenu();
                return;
            }

            BuildingModel bm = prod.BuildingModel;
            ProfessionModel profession = bm != null ? bm.Profession : null;
            ActorTaskType behaviour = profession != null ? profession.behaviour : default;

            // A workshop or institution whose profession has no behaviour goes on to the collector
            // check. If it is not a collector either, the menu closes without spawning anything or
            // charging pipes.
            if ((prod is IWorkshop || prod is Institution) && behaviour != default)
            {
                SpawnRobotWithBehaviour(prod, pump, behaviour);
            }
            else if (prod is ICollector)
            {
                AutomatonsService.SpawnNewAutomaton(pump, prod);
            }
            else
            {
                CloseMenu();
                return;
            }

            // Pipes are charged after the spawn. Math.Min keeps the removal within the stock, so a
            // short stock is emptied rather than driven negative.
            GoodModel partsGood = ResolvePartsGood();

            if (partsGood != null)
            {
                Storage main = StorageService != null ? StorageService.Main : null;
                if (main != null && main.Goods != null)
                {
                    int amount = main.Goods.GetAmount(partsGood.Name);
                    int toRemove = Math.Min(PartsCost, amount);
                    if (toRemove > 0)
                        main.Goods.Remove(partsGood.Name, toRemove);
                }
            }

            CloseMenu();
        }
        catch (Exception)
        {
            // The menu is closed on every path, failures included.
            try { CloseMenu(); } catch { }
        }
    }

    /// <summary>
    /// Builds the automaton by hand so that it takes the behaviour of the building's profession.
    /// </summary>
    private static void SpawnRobotWithBehaviour(ProductionBuilding prod, AutomatonModel pump, ActorTaskType behaviour)
    {
        try
        {
            if (pump.prefab == null)
                return;

            Automaton automaton = UnityEngine.Object.Instantiate(pump.prefab);
            automaton.transform.position = prod.Entrance;
            automaton.transform.rotation = Quaternion.identity;
            automaton.state.model = pump.Name;
            automaton.SetUp(prod);
            automaton.state.behaviour = behaviour;

            // occupiesWorkplace decides whether the robot takes a workplace or is tracked by Id as
            // a loose automaton.
            if (pump.occupiesWorkplace)
            {
                prod.AddAutomaton(automaton);
            }
            else
            {
                prod.AddLooseAutomaton(automaton.Id);
            }

            // The brain is set up only after the model, building, behaviour and registration are
            // in place.
            automaton.SetUpAutomatonBrain();
        }
        catch (Exception)
        {
        }
    }

    private void CloseMenu()
    {
        try
        {
            if (menu != null && menu.gameObject != null)
                menu.gameObject.SetActive(false);
        }
        catch (Exception)
        {
        }
    }

    private static int GetAvailableParts()
    {
        try
        {
            GoodModel good = ResolvePartsGood();
            if (good == null)
                return 0;
            Storage main = StorageService.Main;
            if (main == null)
                return 0;
            return main.GetAmount(good.Name);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Matches on the lowercased localized display name, and the first match wins. A name without
    /// 管道 or pipe returns null, which makes the counter show 0 and charges nothing.
    /// </summary>
    private static GoodModel ResolvePartsGood()
    {
        Settings settings = MainController.Instance.Settings;
        if (settings == null || settings.Goods == null)
            return null;

        foreach (GoodModel g in settings.Goods)
        {
            if (g == null) continue;

            string nm = null;
            try { nm = g.displayName != null ? g.displayName.Text : null; }
            catch { nm = null; }

            string key = (nm ?? "").ToLowerInvariant();
            if (key.Contains("管道") || key.Contains("pipe"))
                return g;
        }
        return null;
    }

    /// <summary>
    /// Returns the first automaton whose Name contains Pump or whose behaviour name contains
    /// Collector, ignoring case. If none matches, it returns the first non-null entry, and any
    /// exception yields null.
    /// </summary>
    private static AutomatonModel ResolvePumpAutomaton()
    {
        try
        {
            Settings settings = MainController.Instance.Settings;
            if (settings == null || settings.Automatons == null)
                return null;

            AutomatonModel fallback = null;

            foreach (AutomatonModel a in settings.Automatons)
            {
                if (a == null) continue;

                string idStr = a.Name;
                string behaviourStr = a.behaviour.ToString();

                if (fallback == null)
                    fallback = a;

                if (idStr.IndexOf("Pump", StringComparison.OrdinalIgnoreCase) >= 0)
                    return a;

                if (behaviourStr.IndexOf("Collector", StringComparison.OrdinalIgnoreCase) >= 0)
                    return a;
            }

            if (fallback != null)
                return fallback;

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the type has no such instance field.
    /// </summary>
    private static object ReadPrivateField(object target, string fieldName)
    {
        return target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target);
    }
}
