using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eremite;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Cheats;
using Eremite.Model.Configs;
using Eremite.Model.Effects;
using Eremite.Model.CatSpawn;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.Characters.Villagers;
using Eremite.Water;
using Eremite.View.HUD;
using Eremite.Buildings;
using Eremite.World.Terrain;
using Eremite.World.Domains;
using UnityEngine;
using System.Reflection;
using TMPro;
using Eremite.View.Menu.Pick;
using ATS_API.Biomes;
using Cysharp.Threading.Tasks;
using ATS_API.Localization;
using ATS_API.Helpers;
using ATS_API.Effects;
using ATS_API.Diagnostics;
using ATS_API.Repositories;
using UnityEngine.UI;
using Eremite.Model.Doctrines;
using Eremite.Model.Ui;
using Eremite.Model.State;
using Eremite.WorldMap;
using Eremite.View;
using Eremite.View.HUD.Assault;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Eremite.Services.Meta;
using Eremite.Tween;
using Eremite.View.Cursors;
using Random = System.Random;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the protection cornerstone. Its name and description are set only for English and
        /// Simplified Chinese.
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
        /// Returns the full path under an "Assets" folder beside the plugin assembly when the file
        /// exists there. Otherwise, including when any IO call throws, it returns the bare file
        /// name and leaves resolution to the icon loader.
        /// </summary>
        private static string FC_IconPath(string fileName)
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    string path = Path.Combine(Path.Combine(dir, "Assets"), fileName);
                    if (File.Exists(path)) return path;
                }
            }
            catch
            {
            }
            Instance.Logger.LogWarning("FC CORNERSTONE icon not found next to plugin, falling back to plugins-wide search: " + fileName);
            return fileName;
        }

        internal static void FC_InjectCustomCornerstones()
        {
            InjectCustomCornerstone(_fcWorshipModel, "worship");
            InjectCustomCornerstone(_fcProtectionModel, "protection");
        }

        /// <summary>
        /// A null model is ignored, and a model already in the save state is not applied again, so
        /// repeated injection cannot stack it. A failed Apply is logged, not rethrown, so the
        /// second cornerstone is still tried.
        /// </summary>
        private static void InjectCustomCornerstone(HookedEffectModel model, string tag)
        {
            if (model == null) return;

            string name = model.name;
            if (FC_IsAlreadyApplied(name)) return;

            try
            {
                model.Apply(EffectContextType.None, null, 0);
            }
            catch (Exception e)
            {
                Instance.Logger.LogError($"FC ERR inject cornerstone '{name}': {e}");
            }
        }

        /// <summary>
        /// The loss prefixes read only these cached flags, so blocking changes only when this
        /// refresh runs, not when the effect state itself changes.
        /// </summary>
        internal static void SyncCustomCornerstoneFlags()
        {
            _fcWorshipActive = _fcWorshipModel != null && FC_IsAlreadyApplied(_fcWorshipModel.name);
            _fcProtectionActive = _fcProtectionModel != null && FC_IsAlreadyApplied(_fcProtectionModel.name);
        }

        /// <summary>
        /// Looks in three places: the perk dictionary, active hooked effects, and hooked effects
        /// still queued in toAdd. An effect applied but not yet processed therefore counts as
        /// applied. An empty name, a missing service or any exception gives false.
        /// </summary>
        internal static bool FC_IsAlreadyApplied(string effectName)
        {
            if (string.IsNullOrEmpty(effectName)) return false;

            try
            {

                var stateSvc = Serviceable.StateService;
                if (stateSvc == null) return false;


                var perksDict = stateSvc.Effects != null ? stateSvc.Effects.perks : null;
                if (perksDict != null && perksDict.ContainsKey(effectName)) return true;


                var hooked = stateSvc.HookedEffects;
                if (hooked != null)
                {
                    if (ContainsHooked(hooked.activeEffects, effectName)) return true;
                    if (ContainsHooked(hooked.toAdd, effectName)) return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool ContainsHooked(List<HookedEffectState> states, string effectName)
        {
            if (states == null) return false;
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                if (s != null && s.model == effectName) return true;
            }
            return false;
        }


        /// <summary>
        /// Prefix on the exact Die overload named by its parameter list; __0 binds to the first
        /// argument by position. Returning false skips the original, so the villager is not removed
        /// at all.
        /// </summary>
        [HarmonyPatch(typeof(Villager), "Die",
            new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        static bool FC_BlockVillagerLoss(VillagerLossType __0)
        {
            return FC_ShouldAllowLoss(__0);
        }

        /// <summary>
        /// DieAsync gets the same rule, so both entry points give the same answer for a given loss
        /// type.
        /// </summary>
        [HarmonyPatch(typeof(Villager), "DieAsync",
            new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        static bool FC_BlockVillagerLossAsync(VillagerLossType __0)
        {
            return FC_ShouldAllowLoss(__0);
        }

        /// <summary>
        /// Returns false to block a loss. Event losses are blocked only while the protection flag
        /// is set, and Assault losses only while the worship flag is set. Every other loss type,
        /// and any exception, lets the death proceed.
        /// </summary>
        static bool FC_ShouldAllowLoss(VillagerLossType lossType)
        {
            try
            {
                if (lossType == VillagerLossType.Event && _fcProtectionActive)
                    return false;

                if (lossType == VillagerLossType.Assault && _fcWorshipActive)
                    return false;
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR FC_ShouldAllowLoss: " + e.Message);
            }
            return true;
        }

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
                var s = MainController.Instance?.Settings;
                if (s == null || s.embarkConfig == null)
                {
                    if (!_prepPointsSettingsMissingLogged)
                    {
                        _prepPointsSettingsMissingLogged = true;
                        Instance.Logger.LogError("FC: embarkConfig not available yet (" + where + "); will re-apply on the next read.");
                    }
                    return;
                }

                int desired = FCConfig.EmbarkPreparationPoints.Value;
                int cur = s.embarkConfig.preparationPoints;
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

        /// <summary>
        /// Writes the value before each read, not only once at OnServicesReady.
        /// </summary>
        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        static void ForcePreparationPointsOnRead()
        {
            ApplyPreparationPoints("GetBasePreparationPoints");
        }

        /// <summary>
        /// Only raises the result, so a base already above the configured value is kept. With a
        /// config of 5, a result of 3 becomes 5 and a result of 7 stays 7.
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
        /// The pick screen has its own getter, so it gets the same floor.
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
        /// Diagnostic that logs once per session. A value of -1 means that value could not be read.
        /// The flag is set only after logging succeeds, so a failure retries on the next Show.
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
                try { screenBase = __instance.GetBasePreparationPoints(); } catch { }
                try { screenTotal = __instance.GetTotalPreparationPoints(); } catch { }

                LogInfo($"FC EMBARK-POINTS: config={desired} settings={settings} screenBase={screenBase} screenTotal={screenTotal}");
                _prepPointsDiagnosed = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs as a prefix so the cap is set before Show fills the offer slots.
        /// </summary>
        [HarmonyPatch(typeof(BuildingsPickScreen), "Show")]
        [HarmonyPrefix]
        static void ExpandStartingPicks(BuildingsPickScreen __instance)
        {
            __instance.maxInOffer = FCConfig.EmbarkMaxPicks.Value;
        }

        /// <summary>
        /// State is non-public and read by reflection. If the property is missing or returns null,
        /// the offers are left unchanged.
        /// </summary>
        [HarmonyPatch(typeof(BuildingsPickScreen), "Show")]
        [HarmonyPostfix]
        static void AddExtraEmbarkOffers(BuildingsPickScreen __instance)
        {
            try
            {
                EmbarkBonusesState state = null;
                var stateProp = typeof(BuildingsPickScreen).GetProperty("State",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (stateProp != null) state = stateProp.GetValue(__instance) as EmbarkBonusesState;
                if (state == null) return;

                try
                {
                    var settingsDiag = MainController.Instance.Settings;
                    string KindOf(string n)
                    {
                        if (settingsDiag == null) return "";
                        try
                        {
                            var m = settingsDiag.GetBuilding(n);
                            if (m is CampModel) return "Camp";
                            if (m is GathererHutModel) return "GathererHut";
                            if (m is FishingHutModel) return "FishingHut";
                            if (m is FarmModel) return "Farm";
                        }
                        catch { return "(bld-key?)"; }
                        return "";
                    }
                    string EffTypeOf(string n)
                    {
                        if (settingsDiag == null) return "";
                        try
                        {
                            var e = settingsDiag.GetEffect(n);
                            return e != null ? e.GetType().Name : "(no-effect)";
                        }
                        catch { return "(eff-key?)"; }
                    }
                    var bList = new List<string>();
                    foreach (var o in state.buildingsOptions)
                    {
                        if (o == null) { bList.Add("(null)"); continue; }
                        string k = KindOf(o.name);
                        bList.Add(o.name + (k != "" ? "[" + k + "]" : ""));
                    }
                    var eList = new List<string>();
                    foreach (var o in state.effectsOptions)
                    {
                        if (o == null) { eList.Add("(null)"); continue; }
                        string k = KindOf(o.name);
                        eList.Add(o.name + (k != "" ? "[" + k + "]" : "") + "<" + EffTypeOf(o.name) + ">");
                    }
                    var gList = new List<string>();
                    foreach (var o in state.goodsOptions)
                    {
                        if (o == null) { gList.Add("(null)"); continue; }
                        string k = KindOf(o.name);
                        gList.Add(o.name + (k != "" ? "[" + k + "]" : ""));
                    }
                }
                catch (Exception ex) { Instance.Logger.LogError("FC ERR EMBARK-STATE dump: " + ex.Message); }

                var settings = MainController.Instance.Settings;
                if (settings == null) return;

                // Gather and farm buildings are auto-unlocked elsewhere, so blueprint effects for
                // them are taken out of the effect offers.
                try
                {
                    state.effectsOptions.RemoveAll(delegate (ConditionPickState o)
                    {
                        return o != null && IsGatherOrFarmEffect(o.name);
                    });
                }
                catch (Exception e) { Instance.Logger.LogError("removing gather/farm effects: " + e.Message); }

                // Goods are matched by lowercase display text, Chinese or English substrings, so
                // the result follows the current language. A substring like "copper" also catches
                // other copper goods. Each match is offered once at amount 10 and cost 1;
                // HasGoodOption keeps repeated Show calls from adding duplicates.
                foreach (var g in settings.Goods)
                {
                    if (g == null) continue;
                    string gname = null;
                    try { gname = g.displayName != null ? g.displayName.Text : null; } catch { }
                    string lg = (gname ?? "").ToLowerInvariant();

                    bool isDew = lg.Contains("晶露") || lg.Contains("露水") || lg.Contains("dew");
                    bool isCopperOre = lg.Contains("铜矿") || lg.Contains("copper ore") || lg.Contains("copper");
                    bool isCopperBar = lg.Contains("铜条") || lg.Contains("copper bar");
                    bool isFiber = lg.Contains("植物纤维") || lg.Contains("纤维") || lg.Contains("fiber") || lg.Contains("fibre");
                    bool isHerb = lg.Contains("香草") || lg.Contains("herb") || lg.Contains("vanilla");
                    bool isShimmer = lg.Contains("海洋精华") || lg.Contains("ocean essence");
                    bool isDye = lg.Contains("染料") || lg.Contains("dye");
                    bool isPipe = lg.Contains("管道") || lg.Contains("pipe");
                    bool isFertilizer = lg.Contains("肥料") || lg.Contains("fertilizer");

                    if ((isDew || isCopperOre || isCopperBar || isFiber || isHerb || isShimmer || isDye || isPipe || isFertilizer) && !HasGoodOption(state, g.Name))
                    {
                        state.goodsOptions.Add(new GoodPickState { name = g.Name, amount = 10, cost = 1 });
                    }
                }

                // Only composite effects whose display text matches are added, at cost 1, and each
                // only once.
                foreach (var ef in settings.effects)
                {
                    if (ef == null) continue;
                    string ename = null;
                    try { ename = ef.displayName != null ? ef.displayName.Text : null; } catch { }
                    string le = (ename ?? "").ToLowerInvariant();

                    bool isInsectSupply = le.Contains("昆虫输送线") || le.Contains("昆虫输送") || le.Contains("insect supply") || le.Contains("insect line");
                    if (isInsectSupply && ef is CompositeEffectModel && !HasEffectOption(state, ef.Name))
                    {
                        state.effectsOptions.Add(new ConditionPickState { name = ef.Name, cost = 1 });
                    }
                }

                // The slot views are refreshed through non-public methods after the lists change.
                // If a method is not found, that part of the UI keeps its old contents.
                var ty = __instance.GetType();
                var mGoodsUi = ty.GetMethod("UpdateGoodsOfferSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                var mRewardsUi = ty.GetMethod("UpdateRewardsOfferSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mGoodsUi != null) mGoodsUi.Invoke(__instance, null);
                if (mRewardsUi != null) mRewardsUi.Invoke(__instance, null);
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("AddExtraEmbarkOffers failed: " + e.Message);
            }
        }

        static bool HasGoodOption(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.goodsOptions)
            {
                if (o != null && o.name == name) return true;
            }
            return false;
        }

        static bool HasEffectOption(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.effectsOptions)
            {
                if (o != null && o.name == name) return true;
            }
            return false;
        }

        static bool HasRewardPicked(EmbarkBonusesState state, string name)
        {
            foreach (var o in state.rewardsPicked)
            {
                if (o != null && o.name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// First resolves the name as a building effect and tests its building. Failing that, it
        /// strips a blueprint suffix and looks up the remainder as a building: "Herb Farm
        /// Blueprint" tries "Herb Farm". Lookup exceptions are swallowed, and such names count as
        /// not matching.
        /// </summary>
        static bool IsGatherOrFarmEffect(string effectName)
        {
            if (string.IsNullOrEmpty(effectName)) return false;
            var settings = MainController.Instance.Settings;
            if (settings == null) return false;

            try
            {
                var be = settings.GetEffect(effectName) as BaseBuildingEffectModel;
                if (be != null && be.building != null)
                    return IsGatherOrFarm(be.building);
            }
            catch { }

            string[] suffixes = { " Blueprint", "Blueprint", " blueprint", " blueprint " };
            foreach (var suf in suffixes)
            {
                if (effectName.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                {
                    string bname = effectName.Substring(0, effectName.Length - suf.Length).Trim();
                    if (bname.Length == 0) continue;
                    try
                    {
                        var b = settings.GetBuilding(bname);
                        if (b != null && IsGatherOrFarm(b)) return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Drops embark building choices that will be auto-unlocked anyway, so picks are not spent
        /// on them.
        /// </summary>
        [HarmonyPatch(typeof(MetaStateService), "CreateEmbarkBonuses")]
        [HarmonyPostfix]
        static void FilterEmbarkBuildingOptions(ref EmbarkBonusesState __result)
        {
            try
            {
                if (__result == null || __result.buildingsOptions == null) return;
                var settings = MainController.Instance.Settings;
                if (settings == null) return;

                int before = __result.buildingsOptions.Count;
                List<string> removed = new List<string>();
                __result.buildingsOptions.RemoveAll(delegate (ConditionPickState opt)
                {
                    if (opt == null || string.IsNullOrEmpty(opt.name)) return false;
                    var b = settings.GetBuilding(opt.name);
                    if (b != null && IsAutoUnlockCandidate(b))
                    {
                        removed.Add(opt.name);
                        return true;
                    }
                    return false;
                });
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR FilterEmbarkBuildingOptions: " + e.Message);
            }
        }

        static bool IsGatherOrFarm(BuildingModel b)
        {
            return b is CampModel
                || b is GathererHutModel
                || b is FishingHutModel
                || b is FarmModel;
        }

        static bool IsPlantingByDisplayName(BuildingModel b)
        {
            try
            {
                string dn = b.displayName != null ? b.displayName.Text : null;
                if (string.IsNullOrEmpty(dn)) return false;
                string l = dn.ToLowerInvariant();
                foreach (var kw in PlantingDisplayKeywords)
                {
                    if (l.Contains(kw)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive name match.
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
        /// </summary>
        static bool IsDeniedBuilding(BuildingModel b)
        {
            if (b == null) return true;
            string n = b.Name ?? "";
            foreach (var name in NonShopBuildingNames)
            {
                if (string.Equals(n, name, StringComparison.Ordinal)) return true;
            }
            if (n.StartsWith("Ruined", StringComparison.Ordinal)) return true;
            if (n.EndsWith("(no reward)", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Denial is checked first, so a denied building is never auto-unlocked, even if it is a
        /// gather or farm type. Buildings with "advanced" names qualify only when they have a
        /// prefab.
        /// </summary>
        static bool IsAutoUnlockCandidate(BuildingModel b)
        {
            if (b == null) return false;
            if (IsDeniedBuilding(b)) return false;
            if (b.Name == "Biome Grass Spawner") return true;
            if (IsGatherOrFarm(b)) return true;
            if (IsPlantingByDisplayName(b)) return true;
            if (MatchesAdvancedName(b) && HasBuildablePrefab(b)) return true;
            return false;
        }

        static bool MatchesAdvancedName(BuildingModel b)
        {
            try
            {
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
                return b.Prefab != null;
            }
            catch { return false; }
        }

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
                if (__0 == null) return true;
                if (IsQueryOnlyUnlock(__0)) return true;
                if (IsDeniedBuilding(__0))
                {
                    __result = false;
                    return false;
                }
                if (MatchesAdvancedName(__0) && IsAutoUnlockCandidate(__0))
                {
                    __result = true;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Postfix on content loading. Town hall creation is attempted until it has either
        /// registered or failed. Query-only names are added to the unlocked list only if the
        /// settings define them. CacheProperties is rerun only when something was added, so cached
        /// data matches the list.
        /// </summary>
        [HarmonyPatch(typeof(GameContentService), "OnLoading")]
        [HarmonyPostfix]
        static void InjectQueryOnlyBuildings(GameContentService __instance)
        {
            try
            {

                _fcContentSvc = __instance;
                if (!_fcTownHallRegistered && !_fcTownHallFailed)
                {
                    CreateTownHall();
                }

                var settings = MainController.Instance?.Settings;
                var state = __instance?.State;
                if (settings == null || state == null || state.buildings == null) return;
                bool dirty = false;
                List<string> addedQ = new List<string>();
                foreach (var name in QueryOnlyUnlockNames)
                {
                    var def = settings.GetBuilding(name);
                    if (def == null) continue;
                    if (state.buildings.Contains(name)) continue;
                    state.buildings.Add(name);
                    addedQ.Add(name);
                    dirty = true;
                }

                if (dirty)
                {

                    __instance.CacheProperties();
                }

                InjectTownHallIntoPool(__instance);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes duplicates in place while keeping the first occurrence and dropping nulls, using
        /// ordinal comparison. For example, [A, B, A, null, C] becomes [A, B, C].
        /// </summary>
        static void DedupeNames(List<string> list)
        {
            if (list == null) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int write = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string v = list[i];
                if (v == null) { continue; }
                if (seen.Add(v)) list[write++] = v;
            }
            if (write < list.Count) list.RemoveRange(write, list.Count - write);
        }

        /// <summary>
        /// Uses the same preparation-points read as a hook to add unlocks. Both lists are
        /// deduplicated first. Candidates go into buildings and essentialBuildings, and "added"
        /// counts only new essential entries.
        /// </summary>
        [HarmonyPatch(typeof(MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        static void AddAutoUnlockedBuildings()
        {
            try
            {
                var content = MB.MetaStateService.Content;
                if (content == null) { Instance.Logger.LogError("FC AUTOUNLOCK: Content is null, skip."); return; }
                var settings = MainController.Instance.Settings;

                var toUnlock = new List<string>();
                int dedupRemoved = 0;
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

                if (skippedAdvanced.Count > 0 && !_advancedSkipLogged)
                {
                    _advancedSkipLogged = true;
                    LogInfo("FC AUTOUNLOCK skipped advanced models without prefab: " + string.Join(", ", skippedAdvanced));
                }

                var added = new List<string>();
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
                Instance.Logger.LogError("FC ERR AddAutoUnlockedBuildings: " + e.Message);
            }
        }

        /// <summary>
        /// Only turns false into true, so no unlock the game grants is ever revoked.
        /// </summary>
        [HarmonyPatch(typeof(GameContentService), "IsUnlocked")]
        [HarmonyPostfix]
        static void AutoUnlockBuildings(GameContentService __instance, BuildingModel building, ref bool __result)
        {
            try
            {
                if (__result || building == null) return;
                if (IsAutoUnlocked(building))
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The town hall and query-only names are checked before the deny list, so they unlock even
        /// if a denial rule also matches them.
        /// </summary>
        static bool IsAutoUnlocked(BuildingModel b)
        {
            if (b == null) return false;

            if (FC_IsTownHall(b)) return true;
            if (IsQueryOnlyUnlock(b)) return true;
            if (IsDeniedBuilding(b)) return false;
            return IsAutoUnlockCandidate(b);
        }

        /// <summary>
        /// For buildings IsFreeUpgradeBuilding selects, the goods check is skipped and always
        /// reports the goods as available.
        /// </summary>
        [HarmonyPatch(typeof(UpgradableBuilding), "AllGoodsAvailableFor")]
        [HarmonyPrefix]
        static bool FreeUpgrade_AllGoodsAvailableFor(UpgradableBuilding __instance, ref bool __result)
        {
            if (IsFreeUpgradeBuilding(__instance))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }
}
