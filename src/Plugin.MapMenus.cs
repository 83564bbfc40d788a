/*
 * Adds extra offers to the embark pick screen and a robot slot to the races menu. After the screen
 * shows, a postfix logs the current offer lists, removes effect offers that unlock gathering or
 * farming buildings, and adds goods and effect offers found by display-name keywords. It then
 * calls the screen's private slot refresh methods so the added entries appear. A postfix on the
 * races menu setup places the race slots evenly on a circle of SlotRadius. For buildings that can
 * use a robot, it clones a slot into an extra position as "RobotSlot" carrying a RobotMenuSlot
 * component. Private members of the game's UI classes are reached by reflection, and a member that
 * can't be found makes its step return or be skipped instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Eremite;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Services;
using Eremite.View.HUD;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Eremite.View.Menu.Pick;
using Eremite.View.UI;
using Eremite.Model.State;
using ATS_API.Buildings;
using Eremite.View.HUD.Construction;
using Eremite.Buildings.UI.Rainpunk;
using TMPro;
using UnityEngine.UI;
using Eremite.Buildings.UI;
using Object = UnityEngine.Object;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        #region FC_TweakAndFixes

        // ---------- Embark pick screen: extra goods and effect offers ----------
        [HarmonyPatch(typeof(BuildingsPickScreen), "Show")]
        [HarmonyPostfix]
        private static void AddExtraEmbarkOffers(BuildingsPickScreen __instance)
        {
            // Any failure is logged, and changes already made to the state stay in place.
            try
            {
                EmbarkBonusesState state = null;
                // The state comes from a non-public property. If it is missing or null, the screen
                // is left unchanged.
                var stateProp = typeof(BuildingsPickScreen).GetProperty("State", BindingFlags.Instance | BindingFlags.NonPublic);
                if (stateProp != null)
                    state = stateProp.GetValue(__instance) as EmbarkBonusesState;
                if (state == null) return;

                // The diagnostic dump has its own try, so a logging failure doesn't stop the edits
                // below.
                try
                {
                    var ss = MainController.Instance.Settings;

                    // Returns the building model's type as a tag. The result is empty when the
                    // name isn't one of the four listed types or can't be found, and "(bld-key?)"
                    // when the lookup throws.
                    string KindOf(string name)
                    {
                        if (ss == null) return "";
                        try
                        {
                            var bm = ss.GetBuilding(name);
                            if (bm is CampModel) return "Camp";
                            if (bm is GathererHutModel) return "GathererHut";
                            if (bm is FishingHutModel) return "FishingHut";
                            if (bm is FarmModel) return "Farm";
                        }
                        catch { return "(bld-key?)"; }
                        return "";
                    }

                    // Returns the runtime type name of the effect, "(no-effect)" when the lookup
                    // gives null, and "(eff-key?)" when it throws.
                    string EffTypeOf(string name)
                    {
                        if (ss == null) return "";
                        try { return ss.GetEffect(name)?.GetType().Name ?? "(no-effect)"; }
                        catch { return "(eff-key?)"; }
                    }

                    var buildings = new List<string>();
                    // Entries are logged as name plus an optional [Kind] tag, and effects also get
                    // an <EffectType> suffix. A null option is logged as "(null)".
                    foreach (var opt in state.buildingsOptions)
                    {
                        if (opt == null) { buildings.Add("(null)"); continue; }
                        string kind = KindOf(opt.name);
                        buildings.Add(opt.name + (kind != "" ? "[" + kind + "]" : ""));
                    }
                    var effects = new List<string>();
                    foreach (var opt in state.effectsOptions)
                    {
                        if (opt == null) { effects.Add("(null)"); continue; }
                        string kind = KindOf(opt.name);
                        effects.Add(opt.name + (kind != "" ? "[" + kind + "]" : "") + "<" + EffTypeOf(opt.name) + ">");
                    }
                    var goods = new List<string>();
                    foreach (var opt in state.goodsOptions)
                    {
                        if (opt == null) { goods.Add("(null)"); continue; }
                        string kind = KindOf(opt.name);
                        goods.Add(opt.name + (kind != "" ? "[" + kind + "]" : ""));
                    }
                    LogDebug("FC EMBARK-STATE buildings: " + string.Join(", ", buildings));
                    LogDebug("FC EMBARK-STATE effects: " + string.Join(", ", effects));
                    LogDebug("FC EMBARK-STATE goods: " + string.Join(", ", goods));
                }
                catch (Exception ex)
                {
                    Instance.Logger.LogError("FC ERR EMBARK-STATE dump: " + ex.Message);
                }

                var settings = MainController.Instance.Settings;
                if (settings == null) return;

                // Gathering / farming buildings are auto-unlocked; their embark effects are not offered.
                try
                {
                    // IsGatherOrFarmEffect resolves the option as a building effect, or through a
                    // "Blueprint" suffix, and checks the target building's model type.
                    state.effectsOptions.RemoveAll(o => o != null && IsGatherOrFarmEffect(o.name));
                }
                catch (Exception ex)
                {
                    Instance.Logger.LogError("removing gather/farm effects: " + ex.Message);
                }

                // Each good's lowercased display text is tested by substring against English and
                // Chinese keywords. Broad words such as "copper", "dew" or "pipe" match any name
                // containing them. A good with no readable display text matches nothing.
                foreach (var good in settings.Goods)
                {
                    if (good == null) continue;
                    string dn = null;
                    try { dn = good.displayName != null ? good.displayName.Text : null; } catch { }
                    string low = (dn ?? "").ToLowerInvariant();
                    bool isDew = low.Contains("晶露") || low.Contains("露水") || low.Contains("dew");
                    bool isCopperOre = low.Contains("铜矿") || low.Contains("copper ore") || low.Contains("copper");
                    bool isCopperBar = low.Contains("铜条") || low.Contains("copper bar");
                    bool isFiber = low.Contains("植物纤维") || low.Contains("纤维") || low.Contains("fiber") || low.Contains("fibre");
                    bool isHerb = low.Contains("香草") || low.Contains("herb") || low.Contains("vanilla");
                    bool isOceanEssence = low.Contains("海洋精华") || low.Contains("ocean essence");
                    bool isDye = low.Contains("染料") || low.Contains("dye");
                    bool isPipe = low.Contains("管道") || low.Contains("pipe");
                    bool isFertilizer = low.Contains("肥料") || low.Contains("fertilizer");
                    if ((isDew || isCopperOre || isCopperBar || isFiber || isHerb || isOceanEssence || isDye || isPipe || isFertilizer)
                        && !HasGoodOption(state, good.Name))
                    {
                        // Each matched good is offered once as 10 units at a pick cost of 1.
                        // HasGoodOption prevents a duplicate if Show runs again on the same state.
                        state.goodsOptions.Add(new GoodPickState { name = good.Name, amount = 10, cost = 1 });
                    }
                }

                // Only composite effects whose display text matches the insect-line keywords are
                // added, each at cost 1 and only once.
                foreach (var effect in settings.effects)
                {
                    if (effect == null) continue;
                    string dn = null;
                    try { dn = effect.displayName != null ? effect.displayName.Text : null; } catch { }
                    string low = (dn ?? "").ToLowerInvariant();
                    bool isInsectLine = low.Contains("昆虫输送线") || low.Contains("昆虫输送") || low.Contains("insect supply") || low.Contains("insect line");
                    if (isInsectLine && effect is CompositeEffectModel && !HasEffectOption(state, effect.Name))
                        state.effectsOptions.Add(new ConditionPickState { name = effect.Name, cost = 1 });
                }

                // The screen's private refresh methods run after the edits so the slots show the
                // changed lists. A method that isn't found is skipped.
                var screenType = __instance.GetType();
                var updateGoods = screenType.GetMethod("UpdateGoodsOfferSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                var updateRewards = screenType.GetMethod("UpdateRewardsOfferSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                if (updateGoods != null) updateGoods.Invoke(__instance, null);
                if (updateRewards != null) updateRewards.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("AddExtraEmbarkOffers failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Exact name match, skipping null entries. The two helpers below do the same over
        /// effectsOptions and rewardsPicked.
        /// </summary>
        private static bool HasGoodOption(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.goodsOptions)
                if (o != null && o.name == name) return true;
            return false;
        }

        private static bool HasEffectOption(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.effectsOptions)
                if (o != null && o.name == name) return true;
            return false;
        }

        private static bool HasRewardPicked(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.rewardsPicked)
                if (o != null && o.name == name) return true;
            return false;
        }

        // ---------- Races menu: radial layout and robot slot ----------
        private static Vector2 GetRadialPosition(int index, int maxSlots)
        {
            // Slot 0 sits at the top and slots go clockwise; e.g. 4 slots give angles 0, 90, 180,
            // 270 degrees.
            // Slots are spaced evenly around the circle. Index 0 sits at (0, SlotRadius) and the
            // angle grows toward +x; with maxSlots 4, index 1 sits at (SlotRadius, 0). maxSlots
            // must be positive, because zero makes the angle NaN or infinite.
            float angle = index * Mathf.PI * 2f / maxSlots;
            return new Vector2(Mathf.Sin(angle) * SlotRadius, Mathf.Cos(angle) * SlotRadius);
        }

        // Collectors always support a robot; workshops and institutions only if their profession has a behaviour.
        private static bool BuildingSupportsRobot(RacesMenu menu)
        {
            try
            {
                // The building field is read at any visibility. A building that isn't a
                // ProductionBuilding gets no robot slot.
                var field = typeof(RacesMenu).GetField("building", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var building = (field != null ? field.GetValue(menu) as Building : null) as ProductionBuilding;
                if (building == null) return false;
                // Any collector qualifies regardless of its profession.
                if (building is ICollector) return true;
                if (building is IWorkshop || building is Institution)
                {
                    var model = building.BuildingModel;
                    var profession = model != null ? model.Profession : null;
                    // A behaviour value of 0 counts as none, so no robot slot.
                    // Workshops and institutions qualify only with a profession whose behaviour
                    // isn't the enum default.
                    return profession != null && (int)profession.behaviour != 0;
                }
                return false;
            }
            catch
            {
                // An exception while reading the building also means no robot slot.
                return false;
            }
        }

        [HarmonyPatch(typeof(RacesMenu), "SetUp")]
        [HarmonyPostfix]
        private static void AddRobotSlotToRacesMenu(RacesMenu __instance, ProductionBuilding building, int index)
        {
            // Called before any check, so it runs even when the menu or its slots can't be read.
            RobotMenuSlot.RememberSlot(building, index);
            try
            {
                if (__instance == null) return;
                var slotsField = typeof(RacesMenu).GetField("slots", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (slotsField == null) return;
                var slots = slotsField.GetValue(__instance) as List<RacesMenuSlot>;
                if (slots == null || slots.Count == 0) return;

                // Remove a robot slot left from a previous SetUp.
                foreach (var t in __instance.transform.GetComponentsInChildren<Transform>(true))
                {
                    // DestroyImmediate removes the old clone at once, because Destroy would leave
                    // it in place until the end of the frame while the new one is created.
                    if (t != null && t.name == "RobotSlot")
                        Object.DestroyImmediate(t.gameObject);
                }

                try
                {
                    // The base RadialMenu radius is set to the same SlotRadius used for the
                    // positions below. A failure here is ignored.
                    var radiusField = typeof(Eremite.View.UI.RadialMenu).GetField("slotsRadius", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (radiusField != null)
                        radiusField.SetValue(__instance, SlotRadius);
                }
                catch (Exception) { }

                int count = slots.Count;
                if (!BuildingSupportsRobot(__instance))
                {
                    // Without a robot, the race slots alone share the circle. With 3 slots they
                    // sit at 0, 120 and 240 degrees.
                    for (int i = 0; i < count; i++)
                    {
                        var rt = slots[i].GetComponent<RectTransform>();
                        if (rt != null) rt.anchoredPosition = GetRadialPosition(i, count);
                    }
                    return;
                }

                // One extra position is reserved. With 3 race slots, they sit at 0, 90 and 180
                // degrees and the robot at 270.
                int total = count + 1;
                for (int i = 0; i < count; i++)
                {
                    var rt = slots[i].GetComponent<RectTransform>();
                    if (rt != null) rt.anchoredPosition = GetRadialPosition(i, total);
                }

                // The template is the first slot whose Content child is active. Otherwise it is
                // the last slot.
                RacesMenuSlot template = null;
                foreach (var slot in slots)
                {
                    if (slot == null) continue;
                    var slotContent = slot.transform.Find("Content");
                    if (slotContent != null && slotContent.gameObject.activeSelf)
                    {
                        template = slot;
                        break;
                    }
                }
                if (template == null) template = slots[count - 1];

                // The clone is parented next to the race slots so it shares their layout space.
                var robotGo = Object.Instantiate(template.gameObject, template.transform.parent);
                robotGo.name = "RobotSlot";
                var robotContent = robotGo.transform.Find("Content");
                // Content is shown and EmptyMarker hidden, so the clone looks like a filled slot
                // whatever the template showed.
                if (robotContent != null) robotContent.gameObject.SetActive(true);
                var emptyMarker = robotGo.transform.Find("EmptyMarker");
                if (emptyMarker != null) emptyMarker.gameObject.SetActive(false);
                robotGo.SetActive(true);

                // The copied RacesMenuSlot is disabled and destroyed, so only RobotMenuSlot drives
                // the clone.
                var clonedSlot = robotGo.GetComponent<RacesMenuSlot>();
                if (clonedSlot != null)
                {
                    clonedSlot.enabled = false;
                    Object.DestroyImmediate(clonedSlot);
                }
                var button = robotGo.GetComponentInChildren<UnityEngine.UI.Button>();
                // Listeners added at runtime to the copied button are removed so its clicks don't
                // reach the template's handlers.
                if (button != null) button.onClick.RemoveAllListeners();

                // The tag icons of the template are hidden on the clone.
                HideClonedTagIcon(template, robotGo, "leftTagIcon");
                HideClonedTagIcon(template, robotGo, "rightTagIcon");

                var robotRt = robotGo.GetComponent<RectTransform>();
                // Index count is the last position on the circle of count + 1 slots.
                if (robotRt != null) robotRt.anchoredPosition = GetRadialPosition(count, total);

                // The robot component is added and set up with this menu only after the clone is
                // fully prepared.
                robotGo.AddComponent<RobotMenuSlot>().SetUp(__instance);
                DumpImages(robotGo, "after-robot-SetUp");
            }
            catch (Exception ex)
            {
                // A failure is logged, and any slot moves done before it stay in place.
                Instance.Logger.LogError("AddRobotSlotToRacesMenu failed: " + ex.Message);
            }
        }

        // Hide the clone of a template tag icon (found by its path below the template slot).
        private static void HideClonedTagIcon(RacesMenuSlot template, GameObject robotGo, string fieldName)
        {
            try
            {
                // The icon comes from a non-public field of the template. A missing field or image
                // leaves the clone unchanged.
                var field = typeof(RacesMenuSlot).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) return;
                var icon = field.GetValue(template) as UnityEngine.UI.Image;
                if (icon == null) return;

                Transform iconT = icon.transform;
                Transform templateT = template.transform;
                // The path is built from the icon up to, but not including, the template. An icon
                // "Icon" under "Content" gives "Content/Icon".
                string path = iconT.name;
                for (Transform p = iconT.parent; p != null && p != templateT; p = p.parent)
                    path = p.name + "/" + path;

                // Instantiate copies the hierarchy with the same names, so the same relative path
                // finds the copy inside the clone.
                Transform cloned = robotGo.transform.Find(path);
                if (cloned != null)
                {
                    // The copy is deactivated and its sprite cleared.
                    cloned.gameObject.SetActive(false);
                    var img = cloned.GetComponent<UnityEngine.UI.Image>();
                    if (img != null) img.sprite = null;
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
