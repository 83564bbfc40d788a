using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using BepInEx;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI.Rainpunk;
using Eremite.Characters;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Services;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        // -----------------------------------------------------------------
        // Free upgrades: the original upgrade pipeline runs, but the goods cost
        // is never consumed and the goods area of the upgrade panel is hidden.
        // -----------------------------------------------------------------
        [HarmonyPatch(typeof(Eremite.Buildings.UpgradableBuilding), "RemoveGoods")]
        [HarmonyPrefix]
        static bool FreeUpgrade_RemoveGoods(Eremite.Buildings.UpgradableBuilding __instance, int __0, Func<int, bool> __1)
        {
            // Every non-null building counts as free, so returning false skips the original and no
            // goods are taken for any upgrade.
            if (IsFreeUpgradeBuilding(__instance))
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Eremite.Buildings.UpgradableBuilding), "CanUpgrade")]
        [HarmonyPrefix]
        static bool FreeUpgrade_CanUpgrade(Eremite.Buildings.UpgradableBuilding __instance, ref bool __result)
        {
            // Reporting true and skipping the original means the game's own upgrade checks never
            // run for these buildings.
            if (IsFreeUpgradeBuilding(__instance))
            {
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Eremite.Buildings.UI.BuildingUpgradesPanel), "UpdateContent")]
        [HarmonyPostfix]
        static void FreeUpgrade_UpdateContent(Eremite.Buildings.UI.BuildingUpgradesPanel __instance)
        {
            try
            {
                // The panel refresh re-shows the goods area; hide it again.
                // This repeats the hiding done after SetUpGoods on every content refresh, so the
                // goods area stays hidden. Unlike SetUpGoods, failures here are swallowed without
                // logging.
                FieldInfo buildingField = AccessTools.Field(typeof(Eremite.Buildings.UI.BuildingUpgradesPanel), "building");
                Eremite.Buildings.UpgradableBuilding b = buildingField != null ? (buildingField.GetValue(__instance) as Eremite.Buildings.UpgradableBuilding) : null;
                if (!IsFreeUpgradeBuilding(b)) return;
                HideGoodsArea(__instance);
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // The Rainpunk unlock is free, so the price shown in the unlock button
        // is stripped: everything from the first open paren on is removed,
        // leaving just the label.
        // -----------------------------------------------------------------
        // Rainpunk unlock: strip the price in parentheses from the unlock counter text.
        [HarmonyPatch(typeof(Eremite.Buildings.UI.Rainpunk.BuildingRainpunkPanel), "SetUpUnlockPrice")]
        [HarmonyPostfix]
        static void StripRainpunkUnlockPrice(Eremite.Buildings.UI.Rainpunk.BuildingRainpunkPanel __instance)
        {
            try
            {
                TMP_Text tmp = __instance.unlockCounter;
                if (tmp == null) return;

                // A null text is treated as empty, which has no paren and is left unchanged.
                string t = tmp.text ?? "";

                // Find FIRST '(' or '（' (full-width paren).
                int idx = t.IndexOf('(');
                // The full-width paren is only searched when there is no ASCII one. Example:
                // "Unlock (20)" becomes "Unlock".
                if (idx < 0) idx = t.IndexOf('（');
                // Text from the first "(" or full-width "（" onward is cut, e.g. "Unlock (3 Parts)"
                // becomes "Unlock".
                if (idx >= 0)
                {
                    // Drop the open paren and everything after it, plus the
                    // trailing whitespace before it.
                    tmp.text = t.Substring(0, idx).TrimEnd();
                }
            }
            catch (Exception ex) { Instance.Logger.LogError("FC STRIP-RAINPUNK-PRICE: " + ex.Message); }
        }

        // Hides the goods cost layout and the "no goods" text of the upgrade panel.
        static void HideGoodsArea(Eremite.Buildings.UI.BuildingUpgradesPanel panel)
        {
            FieldInfo goodsLayoutField = AccessTools.Field(typeof(Eremite.Buildings.UI.BuildingUpgradesPanel), "goodsLayout");
            FieldInfo noGoodsTextField = AccessTools.Field(typeof(Eremite.Buildings.UI.BuildingUpgradesPanel), "noGoodsText");
            Component goodsLayout = goodsLayoutField != null ? (goodsLayoutField.GetValue(panel) as Component) : null;
            GameObject noGoodsText = noGoodsTextField != null ? (noGoodsTextField.GetValue(panel) as GameObject) : null;

            // Only active objects are deactivated, so repeated calls from both panel hooks don't
            // re-issue SetActive.
            if (goodsLayout != null && goodsLayout.gameObject.activeSelf)
                goodsLayout.gameObject.SetActive(false);
            if (noGoodsText != null && noGoodsText.activeSelf)
                noGoodsText.SetActive(false);
        }

        // Free Rainpunk platform unlock: set rainpunkUnlocked = true & fire the
        // OnRainpunkUnlocked event, skipping the original method.
        [HarmonyPatch(typeof(Eremite.Buildings.Workshop), "UnlockRainpunk")]
        [HarmonyPrefix]
        static bool FreeRainpunkUnlock(Eremite.Buildings.Workshop __instance)
        {
            // On any exception the prefix returns true and the original, paid unlock runs instead.
            try
            {
                // The flag is set before the event fires, so listeners see the workshop as already
                // unlocked.
                __instance.state.rainpunkUnlocked = true;

                IGameBlackboardService bb = GameMB.GameBlackboardService;
                if (bb != null)
                {
                    // The event subject and its OnNext(Workshop) are found by reflection. If
                    // either is missing, the unlock still happens but no event is raised.
                    object subj = AccessTools.Property(bb.GetType(), "OnRainpunkUnlocked")?.GetValue(bb);
                    if (subj != null)
                    {
                        AccessTools.Method(subj.GetType(), "OnNext", new[] { typeof(Eremite.Buildings.Workshop) })
                            ?.Invoke(subj, new object[] { __instance });
                    }
                }
                // Returning false skips the original, so no unlock cost is paid.
                return false;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC FREE-RAINPUNK: " + ex.Message); return true; }
        }

        static string PipeAmount()
        {
            try
            {
                IStorageService st = GameMB.StorageService;
                if (st == null) return "?";
                return st.GetAmount("Pipes").ToString();
            }
            catch { return "?"; }
        }

        // After a house upgrade, apply the same upgrade to every other house of the same model.
        [HarmonyPatch(typeof(Eremite.Buildings.UpgradableBuilding), "Upgrade")]
        [HarmonyPostfix]
        static void FreeUpgrade_SyncUpgrade(UpgradableBuilding __instance, int __0, int __1)
        {
            try
            {
                // Only houses are synced. Other upgradable buildings keep per-building upgrades.
                House upgraded = __instance as House;
                if (upgraded == null) return;

                BuildingModel model = upgraded.BuildingModel;
                if (model == null) return;

                Dictionary<int, House> all = GameMB.BuildingsService.Houses;
                if (all == null) return;

                // Other houses get the upgrade through the game's own grant and level methods,
                // invoked by reflection, so no goods are charged.
                // Every other house with the same BuildingModel receives the same
                // upgrade, unless it is already past that level or at max level.
                MethodInfo grantMI = AccessTools.Method(typeof(UpgradableBuilding), "GrantUpgrade");
                MethodInfo riseMI  = AccessTools.Method(typeof(UpgradableBuilding), "RiseLevel");

                int synced = 0;
                foreach (KeyValuePair<int, House> kvp in all)
                {
                    House other = kvp.Value;
                    // The triggering house is skipped because the original Upgrade has already
                    // applied to it.
                    if (other == null || other == upgraded) continue;
                    // Models are compared by reference, so only houses built from the same model
                    // instance are synced.
                    if (other.BuildingModel != model) continue;
                    // Native max level check: stop at the structure's declared max level.
                    // Houses at max level are skipped so RiseLevel never goes past the top.
                    if (other.IsMaxLevelReached()) continue;
                    // A house already past the upgrade's level holds an upgrade for it.
                    if (other.GetCurrentLevel() > __0) continue;

                    // GrantUpgrade and RiseLevel are called directly instead of Upgrade, because
                    // Upgrade would re-enter this postfix for every other house. __0 and __1 are
                    // passed through unchanged. If either method isn't found, its call is silently
                    // skipped.
                    grantMI?.Invoke(other, new object[] { __0, __1 });
                    // Call the native level bookkeeping member.
                    riseMI?.Invoke(other, null);
                    synced++;
                }
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("FC SYNC-UPGRADE: " + ex.Message);
            }
        }

        // ---------- Hearth: max HP, decoration resistance, production boost ----------
        // Ancient Hearth's maximum resilience: base HP + upgrade bonus (multiplied)
        // + optional per-decoration bonus.
        [HarmonyPatch(typeof(EffectsService), "GetHearthMaxHP")]
        [HarmonyPostfix]
        static void RecomputeHearthMaxHP(EffectsService __instance, ref int __result)
        {
            try
            {
                Settings currentSettings = MainController.Instance.Settings;
                // If settings or effects are missing, the game's own value is kept.
                if (currentSettings == null) return;
                // The game's result is replaced, not scaled. It becomes base HP plus the upgrade
                // bonus times HearthUpgradeBonusMultiplier, plus decoBonus, floored at 1. Example:
                // base 100, bonus 50, multiplier 10 and decorations 12 give 612.
                int hp = currentSettings.blightConfig.hearthBaseHP;
                EffectsState effs = __instance.Effects;
                if (effs == null) return;
                int bonus = effs.hearthBonusHP;
                // +resistance per placed decoration tile, tier-scaled.
                int decoBonus = 0;
                if (FCConfig.EnableDecorationResistance.Value)
                {
                    // A failure partway through the loop keeps whatever decoBonus was summed so
                    // far.
                    try
                    {
                        IBuildingsService bs = GameMB.BuildingsService;
                        if (bs != null && bs.Decorations != null)
                        {
                            foreach (KeyValuePair<int, Eremite.Buildings.Decoration> kvp in bs.Decorations)
                            {
                                Eremite.Buildings.Decoration d = kvp.Value;
                                if (d == null) continue;
                                Eremite.Buildings.DecorationModel m = d.BuildingModel as Eremite.Buildings.DecorationModel;
                                if (m == null) continue;
                                // A size product below 1 still counts as one tile. Example: a 2x2
                                // decoration at 3 per tile adds 12.
                                int tiles = Mathf.Max(1, m.size.x * m.size.y);
                                int per = FCConfig.DecorationGreenPerTile.Value;
                                if (m.tier != null)
                                {
                                    // Tier order 1 is blue, 2 is gold, anything else green.
                                    // Tier orders other than 0, 1 and 2 keep the green value.
                                    switch (m.tier.order)
                                    {
                                        case 0: per = FCConfig.DecorationGreenPerTile.Value; break;
                                        case 1: per = FCConfig.DecorationBluePerTile.Value; break;
                                        case 2: per = FCConfig.DecorationGoldPerTile.Value; break;
                                    }
                                }
                                decoBonus += tiles * per;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                // Replaces the game's HP entirely: e.g. base 100, bonus 20, multiplier 3,
                // decorations 40 gives 200; never below 1.
                __result = Mathf.Max(1, hp + (bonus * FCConfig.HearthUpgradeBonusMultiplier.Value) + decoBonus);
            }
            catch (Exception) { }
        }

        // Ancient Hearth level also determines the production rate of primary good producers;
        // other buildings remain unchanged.
        [HarmonyPatch(typeof(ProductionCalculator), "GetProductionFactor")]
        [HarmonyPostfix]
        static void HearthBoostPrimaryProduction(Building __0, ref float __result)
        {
            try
            {
                // Zero or negative factors are left as the game computed them.
                // A factor of zero or less is left alone so stopped production stays stopped.
                if (__result <= 0f) return;
                if (!IsPrimaryGoodProducer(__0)) return;

                int multiplier = GetHearthProductionMultiplier();
                // A multiplier of 1 or less leaves the factor unchanged, so a configured 0 cannot
                // zero out production.
                if (multiplier <= 1) return;

                // Multiplies the existing factor, e.g. 1.5 at level 2 with x4 becomes 6.
                __result = __result * multiplier;
                DebugLogProduction(__0, multiplier);
            }
            catch { }
        }

        static bool IsPrimaryGoodProducer(Building building)
        {
            if (building == null) return false;
            return building is Camp || building is GathererHut || building is FishingHut
                || building is Farm || building is RainCatcher;
        }

        static int GetHearthProductionMultiplier()
        {
            int lvl = GetAncientHearthLevel();
            // Levels above 3 use the level 3 multiplier. Level 1 and every fallback path use the
            // level 1 multiplier.
            if (lvl >= 3) return FCConfig.HearthLevel3ProductionMultiplier.Value;
            if (lvl == 2) return FCConfig.HearthLevel2ProductionMultiplier.Value;
            return FCConfig.HearthLevel1ProductionMultiplier.Value;
        }

        // ---------- Decorations add resolve ----------
        // Each decoration adds a tier-scaled bonus per tile to the resolve value.
        [HarmonyPatch(typeof(ResolveService), "GetResolveFor")]
        [HarmonyPostfix]
        static void DecorationResolveBonus(ref float __result)
        {
            try
            {
                int bonus = GetDecorationResolveBonus();
                // The bonus is added to every value this method returns. A zero or negative total
                // is ignored.
                // A total of zero or below adds nothing; the bonus is added to every resolve
                // query.
                if (bonus > 0) __result = __result + bonus;
            }
            catch (Exception) { }
        }

        static int GetDecorationResolveBonus()
        {
            // On failure the whole bonus is dropped, not the partial sum.
            try
            {
                IBuildingsService bs = GameMB.BuildingsService;
                if (bs == null || bs.Decorations == null) return 0;
                int total = 0;
                foreach (KeyValuePair<int, Eremite.Buildings.Decoration> kvp in bs.Decorations)
                {
                    Eremite.Buildings.Decoration d = kvp.Value;
                    if (d == null) continue;
                    Eremite.Buildings.DecorationModel m = d.BuildingModel as Eremite.Buildings.DecorationModel;
                    if (m == null) continue;
                    int tiles = Mathf.Max(1, m.size.x * m.size.y);
                    int per = FCConfig.DecorationGreenResolvePerTile.Value;
                    if (m.tier != null)
                    {
                        // Any tier order other than 1 or 2 uses the green value.
                        switch (m.tier.order)
                        {
                            case 1: per = FCConfig.DecorationBlueResolvePerTile.Value; break;
                            case 2: per = FCConfig.DecorationGoldResolvePerTile.Value; break;
                            default: per = FCConfig.DecorationGreenResolvePerTile.Value; break;
                        }
                    }
                    total += tiles * per;
                }
                return total;
            }
            catch { return 0; }
        }

        // ---------- House capacity ----------
        // House capacity: both the model-derived capacity and the effective capacity are multiplied.
        [HarmonyPatch(typeof(EffectsService), "GetHouseCapacity", typeof(House))]
        [HarmonyPostfix]
        static void GetHouseCapacity_House_Postfix(ref int __result)
        {
            // Both overloads are multiplied so house-based and model-based lookups agree. Example:
            // capacity 2 with multiplier 3 gives 6.
            // Applies to both overloads, so capacity shown and capacity used agree.
            __result = __result * FCConfig.HouseCapacityMultiplier.Value;
        }

        [HarmonyPatch(typeof(EffectsService), "GetHouseCapacity", typeof(HouseModel))]
        [HarmonyPostfix]
        static void GetHouseCapacity_HouseModel_Postfix(ref int __result)
        {
            __result = __result * FCConfig.HouseCapacityMultiplier.Value;
        }

        // ---------- Low-tier camps ----------

        // -----------------------------------------------------------------
        // Low-tier camps out of menu pools:
        // The player can no longer build the low-tier camps, but they stay in the
        // essential buildings list that the settlement-pick screen reads. They are
        // removed from it right before the embark points are computed.
        // -----------------------------------------------------------------
        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        // After AddAutoUnlockedBuildings, which would otherwise put the camps back.
        [HarmonyPriority(Priority.LowerThanNormal)]
        static void RemoveLowTierCampsFromMetaContent()
        {
            try
            {
                // This runs as a prefix so the camps are gone from the list before preparation
                // points are computed from it.
                ContentState content = MetaStateService.Content;
                if (content == null || content.buildings == null) return;
                int removed = 0;
                foreach (string name in LowTierCampNames)
                {
                    if (content.essentialBuildings != null)
                    {
                        // The loop runs until none remain, so duplicate entries are all removed.
                        // Removes every copy, not only the first, so duplicates in old saves are
                        // cleared too.
                        while (content.essentialBuildings.Contains(name))
                        {
                            content.essentialBuildings.Remove(name);
                            removed++;
                        }
                    }
                }
                if (removed > 0 || !_metaCampsCleaned)
                    _metaCampsCleaned = true;
            }
            catch (Exception) { }
        }

        // Companion: the construction shop listing hides the low-tier camps. Prefix.
        [HarmonyPatch(typeof(ConstructionService), "ShouldShowInShop")]
        [HarmonyPrefix]
        static bool HideLowTierCampsFromShop(BuildingModel __0, ref bool __result)
        {
            try
            {
                // Names must match exactly. Any other model runs the original check.
                if (__0 != null && IsLowTierCamp(__0.Name))
                {
                    __result = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        static bool IsLowTierCamp(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string n in LowTierCampNames)
                if (name == n) return true;
            return false;
        }

        // ---------- Embark pick screen: room for the extra picked rows ----------
        // Embark pick screen: grow the pick-summary list (Content/Picked) so the
        // grid has room for all configured picks above the ConfirmButton. The
        // sizing runs in a coroutine once the screen is active and laid out.
        [HarmonyPatch(typeof(Eremite.View.Menu.Pick.BuildingsPickScreen), "Show")]
        [HarmonyPostfix]
        static void ReservePickedRows(Eremite.View.Menu.Pick.BuildingsPickScreen __instance)
        {
            try
            {
                if (__instance == null) return;
                // Layout sizes are not final when Show returns, so the sizing is deferred to a
                // coroutine on the plugin.
                Plugin.Instance.StartCoroutine(ReservePickedRowsDeferred(__instance));
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("ReservePickedRows failed: " + ex.Message);
            }
        }

        // Grows the "Picked" panel so that all configured picks fit above the confirm button.
        static System.Collections.IEnumerator ReservePickedRowsDeferred(
            Eremite.View.Menu.Pick.BuildingsPickScreen __instance)
        {
            // Wait until the screen is actually shown.
            while (__instance == null || !__instance.gameObject.activeInHierarchy)
                yield return null;

            // Two more frames so layout groups compute their rect sizes.
            yield return null;
            yield return null;

            try
            {
                RectTransform content = __instance.transform as RectTransform;
                Transform contentRoot = (content != null) ? content.Find("Content") : null;
                Transform pickedT = (contentRoot != null) ? contentRoot.Find("Picked") : null;
                RectTransform picked = pickedT as RectTransform;
                if (picked == null)
                {
                    DumpTree(__instance, "NOPICKED");
                    yield break;
                }

                // Find the slot grid and the existing per-slot height.
                RectTransform gridContent = picked.Find("Content") as RectTransform;
                GridLayoutGroup grid = gridContent != null ? gridContent.GetComponent<GridLayoutGroup>() : null;
                // 9 columns is used when no grid with a fixed column count is found.
                int colCount = 9;
                // Slot height comes from the inner grid, then from a grid on Picked itself, then
                // from the first active child's rect height.
                float slotH = 0f;
                if (grid != null)
                {
                    if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                        colCount = grid.constraintCount;
                    slotH = grid.cellSize.y + grid.spacing.y;
                }
                if (slotH <= 0f)
                {
                    grid = picked.GetComponent<GridLayoutGroup>();
                    if (grid != null)
                    {
                        if (grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                            colCount = grid.constraintCount;
                        slotH = grid.cellSize.y + grid.spacing.y;
                    }
                }
                if (slotH <= 0f)
                {
                    foreach (Transform slot in picked)
                    {
                        if (slot.gameObject.activeSelf)
                        {
                            slotH = ((RectTransform)slot).rect.height;
                            break;
                        }
                    }
                }

                // Reserve enough rows in the grid for all configured picks.
                int maxPicks = FCConfig.EmbarkMaxPicks.Value;
                // This is ceiling division. Example: 20 picks in 9 columns need 3 rows.
                int maxRows = Mathf.Max(1, (maxPicks + colCount - 1) / colCount);

                Transform confirmT = picked.Find("ConfirmButton");
                if (slotH > 0f && confirmT != null)
                {
                    RectTransform confirmRT = confirmT as RectTransform;
                    int rows = maxRows;
                    // This is the distance from the list's top to the bottom of the reserved rows.
                    float gridBottomNewTop = (gridContent != null ? -gridContent.localPosition.y : 0f) + rows * slotH;
                    float confirmPivotY = confirmRT.anchoredPosition.y;
                    float confirmH = confirmRT.rect.height;
                    float requiredPanelH = 70f;  // minimum: icon + label + buffer
                    float currentBottomSpace = picked.rect.height
                        - confirmPivotY - confirmH / 2f;
                    // Growth is how far the reserved rows plus 70 units of panel exceed the
                    // current space. Zero or less means the list already fits and is left
                    // unchanged.
                    float growth = gridBottomNewTop + requiredPanelH - currentBottomSpace;

                    if (growth > 0f)
                    {
                        // Grow the list and shift it so its top edge stays in place.
                        picked.sizeDelta = new Vector2(
                            picked.sizeDelta.x,
                            picked.rect.height + growth);
                        // Growing sizeDelta expands around the pivot, so the top edge rises by
                        // growth*(1-pivot.y). Moving down by the same amount keeps it fixed. With
                        // pivot.y 0.5 and growth 100, the list moves down 50.
                        picked.anchoredPosition = new Vector2(
                            picked.anchoredPosition.x,
                            picked.anchoredPosition.y - growth * (1f - picked.pivot.y));
                    }
                }
                DumpTree(__instance, "LAYOUT");
                DumpSlots(__instance, picked, gridContent);
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("ReservePickedRowsDeferred failed: " + ex.Message);
            }
        }

        // Builds a description of the final grid geometry.
        static void DumpSlots(Eremite.View.Menu.Pick.BuildingsPickScreen __instance, RectTransform picked, RectTransform gridContent)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(string.Format("SLOTS pickedH={0:F0} anchorMin={1} anchorMax={2} pivot={3}",
                    picked.rect.height, picked.anchorMin, picked.anchorMax, picked.pivot));
                if (gridContent != null)
                {
                    sb.Append(string.Format(" | grid(name={0},h={1:F0},lp={2:F0},anchorMin={3},anchorMax={4},pivot={5})",
                        gridContent.name, gridContent.rect.height, gridContent.localPosition.y,
                        gridContent.anchorMin, gridContent.anchorMax, gridContent.pivot));
                    int i = 0;
                    foreach (Transform slot in gridContent)
                    {
                        RectTransform srt = slot as RectTransform;
                        sb.Append(string.Format(" |slot{0}(name={1},active={2},h={3:F0},lp={4:F0},anchorMin={5},anchorMax={6},pivot={7})",
                            i++, slot.name, slot.gameObject.activeSelf,
                            srt != null ? srt.rect.height : 0f,
                            srt != null ? srt.localPosition.y : 0f,
                            srt != null ? srt.anchorMin : Vector2.zero,
                            srt != null ? srt.anchorMax : Vector2.zero,
                            srt != null ? srt.pivot : Vector2.zero));
                    }
                }
                // Also describe the named children of the list.
                foreach (string key in new string[] { "PointsLeft", "Plus", "BonusPointsLeft", "ConfirmButton", "EarlyEndMarker" })
                {
                    Transform t = picked.Find(key);
                    if (t == null) continue;
                    RectTransform rt = t as RectTransform;
                    sb.Append(string.Format(" |{0}(apY={1:F0},lp={2:F0},h={3:F0},anchorMin={4},anchorMax={5},pivot={6})",
                        key, rt.anchoredPosition.y, rt.localPosition.y, rt.rect.height,
                        rt.anchorMin, rt.anchorMax, rt.pivot));
                }
                FileLog(sb.ToString());
            }
            catch (Exception) { }
        }

        // Actors that cannot crit production (robots) with a multiplier of 1 get the
        // building's chanceForExtraProductionBonus: the whole part is added, the
        // fractional part is a chance for one more.
        [HarmonyPatch(typeof(ProductionCalculator), "GetProductionMultiplier")]
        [HarmonyPostfix]
        // Before Robot_ProductionMultiplier, so the bonus is multiplied too.
        [HarmonyPriority(Priority.HigherThanNormal)]
        static void RobotGetsEngineBonus(ProductionCalculator __instance, Building building, Actor actor, ref int __result)
        {
            try
            {
                if (actor == null) return;
                if (actor.CanCritProduction) return;
                // Only a plain result of 1 is changed, so a multiplier the game already raised is
                // not stacked on.
                if (__result != 1) return;

                float chance = 0f;
                UpgradableBuildingState ubs = building != null ? building.UpgradableState : null;
                if (ubs != null)
                    chance = ubs.chanceForExtraProductionBonus;
                // Example: a chance of 1.4 gives a result of 2, and 3 with 40% odds.
                int guaranteed = (int)chance;
                __result = 1 + guaranteed;
                float fractional = chance - guaranteed;
                if (fractional > 0f && UnityEngine.Random.value < fractional)
                    __result += 1;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR RobotGetsEngineBonus: " + ex.Message); }
        }

        // Ingredient helpers: which ingredients can be picked, whether a recipe's
        // ingredient sets are covered by storage, and ingredient lookup by priority.
        static bool FC_IngredientUsable(IngredientState ingredient)
        {
            // Usable also requires allowed. Pickable ignores it so callers can choose through
            // respectAllowed. Valid priorities are 0 to 3.
            return ingredient != null
                   && ingredient.allowed
                   && ingredient.priority >= 0
                   && ingredient.priority <= 3;
        }

        static bool FC_IngredientPickable(IngredientState ingredient)
        {
            if (ingredient == null) return false;
            if (ingredient.priority < 0) return false;
            return ingredient.priority <= 3;
        }

        static bool FC_IngredientFallbackOn()
        {
            return FCConfig.EnableRecipeAutoSwitch.Value && FCConfig.AutoSwitchIngredient.Value;
        }

        // Per-key wall-clock throttle for logs that would fire every frame.
        // Returns true when the key was last logged >= `seconds` ago and refreshes the timestamp.
        static bool FC_LogThrottled(string key, float seconds = 5f)
        {
            // The first call for a key always passes. Example: with 5 seconds and a log at 10.0, a
            // call at 13.0 returns false and one at 15.0 returns true.
            float now = Time.realtimeSinceStartup;
            float last;
            if (FC_LogThrottleTimes.TryGetValue(key, out last))
            {
                if (now - last < seconds) return false;
            }
            FC_LogThrottleTimes[key] = now;
            return true;
        }

        static bool FC_SetCovered(IngredientState[] set, GoodsCollection storage, bool respectAllowed)
        {
            // A null or empty set is never covered, which makes the whole recipe unable to start.
            if (set == null || set.Length == 0 || storage == null) return false;
            for (int i = 0; i < set.Length; i++)
            {
                IngredientState ing = set[i];
                if (!FC_IngredientPickable(ing)) continue;   // priority -1 decorative slot
                if (respectAllowed && !ing.allowed) continue;
                // One stored pickable ingredient is enough to cover the set.
                if (storage.Contains(ing.good)) return true;
            }
            return false;
        }

        static bool FC_RecipeCanStart(WorkshopRecipeState recipe, GoodsCollection storage,
                                      bool respectAllowed)
        {
            if (recipe == null || storage == null) return false;
            IngredientState[][] sets = recipe.ingredients;
            if (sets == null || sets.Length == 0) return false;
            for (int s = 0; s < sets.Length; s++)
            {
                if (!FC_SetCovered(sets[s], storage, respectAllowed)) return false;
            }
            return true;
        }

        static bool FC_RecipeCanStartNow(WorkshopRecipeState recipe, GoodsCollection storage)
        {
            return FC_RecipeCanStart(recipe, storage, true);
        }

        static bool FC_RecipeCanStartEff(WorkshopRecipeState recipe, GoodsCollection storage)
        {
            // With the auto-switch fallback on, disallowed ingredients count as well.
            if (FC_IngredientFallbackOn()) return FC_RecipeCanStart(recipe, storage, false);
            return FC_RecipeCanStartNow(recipe, storage);
        }

        static IngredientState FC_FindInSet(IngredientState[] set,
                                            int lastPicked,
                                            GoodsCollection storage,
                                            bool respectAllowed)
        {
            if (set == null || set.Length == 0 || storage == null) return null;
            int n = set.Length;
            // Priority 3 is searched first, down to 0, so higher numbers win.
            for (int pass = 3; pass >= 0; pass--)
            {
                for (int step = 1; step <= n; step++)
                {
                    // Within one priority the scan starts after lastPicked and wraps, checking
                    // lastPicked itself last. Example: n=4 and lastPicked=1 give 2, 3, 0, 1.
                    // lastPicked -1 starts at 0.
                    int idx = (lastPicked + step) % n;
                    if (idx < 0) idx += n;
                    IngredientState ing = set[idx];
                    if (!FC_IngredientPickable(ing)) continue;
                    if (ing.priority != pass) continue;
                    if (respectAllowed && !ing.allowed) continue;
                    if (storage.Contains(ing.good)) return ing;
                }
            }
            return null;
        }

        // Resolve a local storage that holds the good.
        static IStorage FC_FindStorage(string goodName, Vector2 entrance)
        {
            try
            {
                IStorageService ss = GameMB.StorageService;
                if (ss == null || string.IsNullOrEmpty(goodName)) return null;
                return ss.GetLocalStorageWith(goodName, entrance, true);
            }
            catch { return null; }
        }

        // True when every ingredient set has a pickable ingredient that is either in the
        // building's storage or available in a local storage.
        static bool FC_RecipeCanBeStocked(WorkshopRecipeState recipe, GoodsCollection storage,
                                          Vector2 entrance, bool respectAllowed)
        {
            if (recipe == null || storage == null) return false;
            IngredientState[][] sets = recipe.ingredients;
            if (sets == null || sets.Length == 0) return false;
            for (int s = 0; s < sets.Length; s++)
            {
                IngredientState[] set = sets[s];
                // An empty set fails the whole recipe.
                if (set == null || set.Length == 0) return false;
                bool setCovered = false;
                for (int i = 0; i < set.Length; i++)
                {
                    IngredientState ing = set[i];
                    if (!FC_IngredientPickable(ing)) continue;
                    if (respectAllowed && !ing.allowed) continue;
                    if (storage.Contains(ing.good)) { setCovered = true; break; }
                    IStorage anySt = FC_FindStorage(ing.good.name, entrance);
                    // A local storage only counts when it reports an amount above zero for the
                    // good.
                    if (anySt != null && anySt.GetAmountWithLimit(ing.good.name) > 0)
                    { setCovered = true; break; }
                }
                if (!setCovered) return false;
            }
            return true;
        }

        // strict overload kept stable for embedded callers.
        static bool FC_RecipeCanBeStocked(WorkshopRecipeState recipe, GoodsCollection storage,
                                          Vector2 entrance)
        {
            return FC_RecipeCanBeStocked(recipe, storage, entrance, true);
        }
    }
}
