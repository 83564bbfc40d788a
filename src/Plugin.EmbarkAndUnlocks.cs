/*
 * Changes embark and building-unlock rules through Harmony patches on game services. Preparation
 * points are written into the settings' embark config when services become ready and before each
 * base read. Postfixes on both the meta-perks service and the pick screen then raise the returned
 * values to the configured minimum, and the first pick-screen Show logs a one-time diagnostic.
 * Shared building-classification helpers drive a shop-visibility prefix and an auto-unlock prefix
 * that appends candidate names to the meta content lists. One-shot flags keep repeated calls from
 * flooding the log.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eremite;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Configs;
using Eremite.Model.Effects;
using Eremite.Services;
using Eremite.Characters.Villagers;
using Eremite.View.HUD;
using Eremite.Buildings;
using UnityEngine;
using System.Reflection;
using TMPro;
using Eremite.View.Menu.Pick;
using Cysharp.Threading.Tasks;
using ATS_API.Helpers;
using ATS_API.Effects;
using UnityEngine.UI;
using Eremite.Model.State;
using Eremite.WorldMap;
using Eremite.View;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Random = System.Random;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns a configured but unregistered builder for a positive legendary cornerstone
        /// effect with a draw limit of one. It carries labels, names and descriptions in English
        /// and Simplified Chinese.
        /// </summary>
        private static HookedEffectBuilder CreateDivineProtection()
        {
            var builder = new HookedEffectBuilder("WelroDex", FC_ProtectionBuilderName, FC_IconPath("fc_gold_dragon.png"));
            builder.SetPositive(true);
            builder.SetRarity(EffectRarity.Legendary);
            builder.SetObtainedAsCornerstone(100);
            builder.SetAvailableInAllBiomesAndSeasons();
            builder.SetDrawLimit(1);
            builder.SetLabel("WelroDex", SystemLanguage.English);
            builder.SetLabel("森林造物主", SystemLanguage.ChineseSimplified);
            builder.SetDisplayName("WelroDex's Divine Protection", SystemLanguage.English);
            builder.SetDescription("The WelroDex watches over this town, so its settlers cannot die abnormally. Villagers never die from starvation, disease, events or assaults.", SystemLanguage.English);
            builder.SetDisplayName("森林造物主的神圣庇佑", SystemLanguage.ChineseSimplified);
            builder.SetDescription("森林造物主庇护着定居点的居民，因此定居点的居民不会异常死去。", SystemLanguage.ChineseSimplified);
            return builder;
        }

        /// <summary>
        /// Targets the five-argument DieAsync overload, and __0 binds its first parameter, the loss
        /// type. A Harmony prefix that returns false skips the original, so the death proceeds only
        /// when FC_ShouldAllowLoss returns true.
        /// </summary>
        [HarmonyPatch(typeof(Villager), "DieAsync",
            new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        static bool FC_BlockVillagerLossAsync(VillagerLossType __0)
        {
            return FC_ShouldAllowLoss(__0);
        }

        // ---------- Embark: preparation points and picks ----------
        /// <summary>
        /// Overwrites embarkConfig with the configured value. If settings are not ready, the error
        /// is logged once and nothing is written. Because this also runs before every
        /// GetBasePreparationPoints call, a later read still applies it. Equal values return early,
        /// so the log appears only on a change.
        /// </summary>
        static void ApplyPreparationPoints(string where)
        {
            try
            {
                // The null-conditional makes a missing MainController take the same not-ready
                // branch as missing settings.
                var s = MainController.Instance?.Settings;
                if (s == null || s.embarkConfig == null)
                {
                    if (!_prepPointsSettingsMissingLogged)
                    {
                        // The flag is set before logging, so only the first not-ready call in a
                        // session reports the error.
                        _prepPointsSettingsMissingLogged = true;
                        Instance.Logger.LogError("FC: embarkConfig not available yet (" + where + "); will re-apply on the next read.");
                    }
                    return;
                }

                int desired = FCConfig.EmbarkPreparationPoints.Value;
                int cur = s.embarkConfig.preparationPoints;
                // Skipping equal values keeps the repeated per-read calls from rewriting the field
                // or logging again.
                if (cur == desired) return;

                s.embarkConfig.preparationPoints = desired;
                LogInfo($"FC preparation points re-applied at {where}: {cur} -> {desired}");
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("Failed to apply preparation points (" + where + "): " + e.Message);
            }
        }

        [HarmonyPatch(typeof(MainController), "OnServicesReady")]
        [HarmonyPostfix]
        static void SetStartingPreparationPoints()
        {
            ApplyPreparationPoints("OnServicesReady");
        }

        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        static void ForcePreparationPointsOnRead()
        {
            ApplyPreparationPoints("GetBasePreparationPoints");
        }

        /// <summary>
        /// Only raises the result, never lowers it. If the original returns 3 and the config is 5,
        /// callers see 5. If it returns 7, it stays 7. A config read failure is swallowed and
        /// leaves the original value.
        /// </summary>
        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPostfix]
        static void ClampPreparationPointsResult(ref int __result)
        {
            try
            {
                int desired = FCConfig.EmbarkPreparationPoints.Value;
                if (__result < desired) __result = desired;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The pick screen computes its own base value, so the same upward clamp is applied here
        /// too.
        /// </summary>
        [HarmonyPatch(typeof(BuildingsPickScreen), "GetBasePreparationPoints")]
        [HarmonyPostfix]
        static void ClampPickScreenPreparationPoints(ref int __result)
        {
            try
            {
                int desired = FCConfig.EmbarkPreparationPoints.Value;
                if (__result < desired) __result = desired;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A -1 in the logged line marks a value that could not be read. The flag is set only after
        /// a successful log, so an early failure lets the next Show try again.
        /// </summary>
        [HarmonyPatch(typeof(BuildingsPickScreen), "Show")]
        [HarmonyPostfix]
        static void LogPreparationPointsState(BuildingsPickScreen __instance)
        {
            if (_prepPointsDiagnosed) return;
            try
            {
                var s = MainController.Instance?.Settings;
                int desired = FCConfig.EmbarkPreparationPoints.Value;
                int settings = (s != null && s.embarkConfig != null) ? s.embarkConfig.preparationPoints : -1;

                int screenBase = -1, screenTotal = -1;
                // Each call is wrapped separately, so one that throws does not hide the other's
                // value.
                try { screenBase = __instance.GetBasePreparationPoints(); } catch { }
                try { screenTotal = __instance.GetTotalPreparationPoints(); } catch { }

                LogInfo($"FC EMBARK-POINTS: config={desired} settings={settings} screenBase={screenBase} screenTotal={screenTotal}");
                _prepPointsDiagnosed = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Exact, case-sensitive name match against QueryOnlyUnlockNames. Unlike IsDeniedBuilding,
        /// a null model counts as not query-only here.
        /// </summary>
        static bool IsQueryOnlyUnlock(BuildingModel b)
        {
            if (b == null) return false;
            string n = b.Name ?? "";
            foreach (var name in QueryOnlyUnlockNames)
            {
                if (string.Equals(n, name, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// A null building counts as denied. Names are denied by exact list match, by the "Ruined"
        /// prefix or by the "(no reward)" suffix.
        /// Null counts as denied, so a missing model is never offered or auto-unlocked.
        /// </summary>
        static bool IsDeniedBuilding(BuildingModel b)
        {
            if (b == null) return true;
            string n = b.Name ?? "";
            foreach (var name in NonShopBuildingNames)
            {
                if (string.Equals(n, name, StringComparison.Ordinal)) return true;
            }
            // Both checks are ordinal. "Ruined Lumbermill" is denied, but a lowercase "ruined"
            // prefix is not.
            if (n.StartsWith("Ruined", StringComparison.Ordinal)) return true;
            if (n.EndsWith("(no reward)", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Denial is checked first, so a denied name never qualifies through any rule below.
        /// Otherwise a building qualifies as the grass spawner, as a gather or farm building, by a
        /// planting display name, or as an advanced model that has a prefab.
        /// </summary>
        static bool IsAutoUnlockCandidate(BuildingModel b)
        {
            if (b == null) return false;
            if (IsDeniedBuilding(b)) return false;
            // The grass biome spawner is always unlocked from the start.
            if (b.Name == "Biome Grass Spawner") return true;
            if (IsGatherOrFarm(b)) return true;
            if (IsPlantingByDisplayName(b)) return true;
            // Advanced-named models without a prefab are rejected here. The auto-unlock prefix
            // lists these separately in its log.
            if (MatchesAdvancedName(b) && HasBuildablePrefab(b)) return true;
            return false;
        }

        static bool MatchesAdvancedName(BuildingModel b)
        {
            try
            {
                // Matches on the localized display text, not the internal Name. "Advanced Farm"
                // lowercases to a match, while the Chinese text is unaffected by lowercasing. Any
                // exception counts as no match.
                string dn = b.displayName != null ? b.displayName.Text : null;
                if (string.IsNullOrEmpty(dn)) return false;
                string l = dn.ToLowerInvariant();
                return l.Contains("高级") || l.Contains("advanced");
            }
            catch { }
            return false;
        }

        static bool HasBuildablePrefab(BuildingModel b)
        {
            try
            {
                // A Prefab access that throws is treated the same as a missing prefab.
                return b.Prefab != null;
            }
            catch { return false; }
        }

        // Denied buildings are hidden from the shop; query-only unlocks stay visible to the native check.
        /// <summary>
        /// Prefix with four outcomes. Query-only buildings always fall through to the game's own
        /// check. Denied buildings are hidden. Advanced candidates are forced visible. Anything
        /// else, or any exception, runs the original.
        /// </summary>
        [HarmonyPatch(typeof(ConstructionService), "ShouldShowInShop")]
        [HarmonyPrefix]
        static bool HideNonShopBuildings(BuildingModel __0, ref bool __result)
        {
            try
            {
                // A null model is left to the original method.
                if (__0 == null) return true;
                // Query-only is tested before denial, so a name on both lists still reaches the
                // game's own check.
                if (IsQueryOnlyUnlock(__0)) return true;
                if (IsDeniedBuilding(__0))
                {
                    __result = false;
                    return false;
                }
                // Requiring the advanced name here means gather, farm and planting candidates are
                // not forced visible. They fall through to the original check.
                if (MatchesAdvancedName(__0) && IsAutoUnlockCandidate(__0))
                {
                    __result = true;
                    return false;
                }
            }
            catch { }
            return true;
        }

        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        static void AddAutoUnlockedBuildings()
        {
            try
            {
                // With no content there is nowhere to write unlocks, so the whole pass is skipped.
                var content = MB.MetaStateService.Content;
                if (content == null) { Instance.Logger.LogError("FC AUTOUNLOCK: Content is null, skip."); return; }
                var settings = MainController.Instance.Settings;

                var toUnlock = new List<string>();
                // Remove duplicate entries left in older saves.
                int dedupRemoved = 0;
                // Each list's removed count comes from its size before and after DedupeNames.
                if (content.buildings != null)
                {
                    int before = content.buildings.Count;
                    DedupeNames(content.buildings);
                    dedupRemoved += before - content.buildings.Count;
                }
                if (content.essentialBuildings != null)
                {
                    int before = content.essentialBuildings.Count;
                    DedupeNames(content.essentialBuildings);
                    dedupRemoved += before - content.essentialBuildings.Count;
                }

                var skippedAdvanced = new List<string>();
                if (settings != null && settings.Buildings != null)
                {
                    // Walks every building model in settings. Nameless entries are skipped because
                    // names are what the content lists store.
                    foreach (var b in settings.Buildings)
                    {
                        if (b == null || string.IsNullOrEmpty(b.Name)) continue;
                        if (!IsAutoUnlockCandidate(b))
                        {
                            if (MatchesAdvancedName(b))
                            {
                                skippedAdvanced.Add(b.Name);
                            }
                            continue;
                        }
                        toUnlock.Add(b.Name);
                    }
                }

                // The advanced skip list is logged at most once per session, though it is rebuilt
                // on every read.
                if (skippedAdvanced.Count > 0 && !_advancedSkipLogged)
                {
                    _advancedSkipLogged = true;
                    LogInfo("FC AUTOUNLOCK skipped advanced models without prefab: " + string.Join(", ", skippedAdvanced));
                }

                var added = new List<string>();
                // A name goes into each list only if that list lacks it. Only additions to
                // essentialBuildings are counted, so later calls on the same content add and log
                // nothing.
                foreach (string name in toUnlock)
                {
                    if (!content.buildings.Contains(name))
                    {
                        content.buildings.Add(name);
                    }
                    if (!content.essentialBuildings.Contains(name))
                    {
                        content.essentialBuildings.Add(name);
                        added.Add(name);
                    }
                }

                if (added.Count > 0)
                {
                    LogInfo($"FC AUTOUNLOCK added {added.Count} names: {string.Join(", ", added)}");
                }
            }
            catch (Exception e)
            {
                // Any failure, including a null content list, is logged and leaves
                // preparation-point reading to continue.
                Instance.Logger.LogError("FC ERR AddAutoUnlockedBuildings: " + e.Message);
            }
        }

        /// <summary>
        /// Town halls and query-only buildings return true before the denial check, so they count
        /// as unlocked even if their name is denied. Everything else follows the candidate rule.
        /// </summary>
        static bool IsAutoUnlocked(BuildingModel b)
        {
            if (b == null) return false;

            if (FC_IsTownHall(b)) return true;
            if (IsQueryOnlyUnlock(b)) return true;
            if (IsDeniedBuilding(b)) return false;
            return IsAutoUnlockCandidate(b);
        }
    }
}
