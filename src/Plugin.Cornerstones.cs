using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using Eremite;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Controller;
using Eremite.View.HUD;
using Eremite.View.HUD.Construction;
using Eremite.Services;
using Eremite.View.Menu.Pick;
using Eremite.Characters;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters.Automatons;
using UnityEngine;
using ATS_API.Buildings;
using Eremite.Buildings.UI.Rainpunk;
using Eremite.Characters.Behaviours;
using Eremite.Characters.Villagers;
using ATS_API.Helpers;
using TMPro;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---------- Low-tier camps removed from the meta content and the shop ----------
        private static readonly string[] LowTierCampNames = new string[]
        {
            "Primitive Forager's Camp",
            "Primitive Herbalist's Camp",
            "Primitive Trapper's Camp",
            "Primitive Fishing Hut",
        };

        private static readonly string[] DragPlacingSpawnerNames = new string[] { "Biome Grass Spawner" };

        private static readonly string[] DragPlacingSpawnerDisplayKeywords = new string[]
        {
            "沃土", "肥沃", "Fertile Soil", "FertileSoil", "Fertile",
        };

        // ---------- Custom cornerstones: Fervent Worship / Divine Protection ----------
        //
        // Both are ATS_API HookedEffectModel assets obtained as cornerstones. Their
        // effect is implemented by the villager loss prefixes below, which are gated
        // on the cornerstone being active in the current save.

        // ---------- Custom cornerstones: registration (ATS_API HookedEffectBuilder) ----------

        /// <summary>
        /// Create the two custom cornerstone model assets (called once from Awake).
        /// </summary>
        internal static void CreateCustomCornerstones()
        {
            // Either flag stops a second attempt, so a failed creation stays off for the rest of
            // the session.
            if (_fcCornerstonesRegistered || _fcCornerstonesFailed) return;
            try
            {
                var worship = CreateFerventWorship();
                var protect = CreateDivineProtection();

                _fcWorshipModel = worship.EffectModel;
                _fcProtectionModel = protect.EffectModel;
                // The asset name, not the builder name, is what the save records, so this is the
                // key used by FC_IsAlreadyApplied.
                _fcWorshipEffectName = _fcWorshipModel != null ? _fcWorshipModel.name : null;
                _fcProtectionEffectName = _fcProtectionModel != null ? _fcProtectionModel.name : null;

                // The flag is set only after both builders succeed. A throw in either one marks the
                // whole registration as failed.
                _fcCornerstonesRegistered = true;
                Instance.Logger.LogInfo("FC CORNERSTONE registered: " + _fcWorshipEffectName + " / " + _fcProtectionEffectName);
            }
            catch (Exception e)
            {
                _fcCornerstonesFailed = true;
                Instance.Logger.LogError("FC ERR CreateCustomCornerstones: " + e);
            }
        }

        // Icons live next to the plugin assembly under the physical Assets folder.
        /// <summary>
        /// Returns the full path under an "Assets" folder beside the plugin assembly when the file
        /// exists there. Otherwise, including when any IO call throws, it returns the bare file
        /// name and leaves resolution to the icon loader.
        /// </summary>
        private static string FC_IconPath(string fileName)
        {
            try
            {
                string asmDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    // Expected at <plugin folder>/Assets/<fileName>; e.g.
                    // Assets/fc_blue_dragon.png beside WelroDex.dll.
                    string candidate = Path.Combine(Path.Combine(asmDir, "Assets"), fileName);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch { }
            Instance.Logger.LogWarning("FC CORNERSTONE icon not found next to plugin, falling back to plugins-wide search: " + fileName);
            // Returning the bare file name leaves the lookup to ATS_API, which searches the
            // plugins folders.
            return fileName;
        }

        // ---------- Custom cornerstone injection (Fervent Worship / Divine Protection) ----------
        // Called after GameController.StartGame: applies each custom cornerstone once per save.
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
            // Skipping an effect already in the perks or hooked lists keeps a reloaded save from
            // stacking the cornerstone again.
            if (FC_IsAlreadyApplied(model.name))   // already applied in this save
            { return; }
            try
            {
                // Applied with no context and source id 0; errors are logged per cornerstone so
                // one failure does not block the other.
                model.Apply(Eremite.Model.Effects.EffectContextType.None, null, 0);
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR inject cornerstone '" + model.name + "': " + e);
            }
        }

        /// <summary>
        /// Refresh real active flags from state after each GameController.StartGame.
        /// Gates the villager loss prefixes below. NO state mutation.
        /// The loss prefixes read only these cached flags, so blocking changes only when this
        /// refresh runs, not when the effect state itself changes.
        /// </summary>
        internal static void SyncCustomCornerstoneFlags()
        {
            // Both flags default to false when the model is missing, so a failed registration
            // never blocks villager loss.
            _fcWorshipActive   = _fcWorshipModel   != null && FC_IsAlreadyApplied(_fcWorshipModel.name);
            _fcProtectionActive = _fcProtectionModel != null && FC_IsAlreadyApplied(_fcProtectionModel.name);
        }

        /// <summary>
        /// Is this effect (by name) active in the current save?
        /// Checks the perks dictionary and the active / pending hooked effects.
        /// Looks in three places: the perk dictionary, active hooked effects, and hooked effects
        /// still queued in toAdd. An effect applied but not yet processed therefore counts as
        /// applied. An empty name, a missing service or any exception gives false.
        /// </summary>
        internal static bool FC_IsAlreadyApplied(string effectName)
        {
            if (string.IsNullOrEmpty(effectName)) return false;
            try
            {
                // Outside a running game the state service can be null, and then nothing counts as
                // applied.
                var svc = Eremite.Services.Serviceable.StateService;
                if (svc == null) return false;

                var perksDict = svc.Effects != null ? svc.Effects.perks : null;
                // Perks holds effects already granted; activeEffects and toAdd cover hooked
                // effects, including ones queued but not yet processed.
                if (perksDict != null && perksDict.ContainsKey(effectName)) return true;

                var hooked = svc.HookedEffects;
                if (hooked != null)
                {
                    if (ContainsHooked(hooked.activeEffects, effectName)) return true;
                    if (ContainsHooked(hooked.toAdd, effectName)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool ContainsHooked(System.Collections.Generic.List<Eremite.Model.Effects.HookedEffectState> states, string effectName)
        {
            if (states == null) return false;
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                // Hooked states store the model name as a string, so comparison is by name, not by
                // reference.
                if (s != null && s.model == effectName) return true;
            }
            return false;
        }

        // Fervent Worship: villagers never leave. Divine Protection: villagers never die.
        // Both only apply when the save has the corresponding cornerstone active.
        /// <summary>
        /// Prefix on the exact Die overload named by its parameter list; __0 binds to the first
        /// argument by position. Returning false skips the original, so the villager is not removed
        /// at all.
        /// </summary>
        [HarmonyPatch(typeof(Villager), "Die", new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        private static bool FC_BlockVillagerLoss(VillagerLossType __0)
        {
            // Returning false skips the original Die, so the villager stays; __0 is the loss type,
            // first parameter.
            return FC_ShouldAllowLoss(__0);
        }

        private static bool FC_ShouldAllowLoss(Eremite.Characters.Villagers.VillagerLossType lossType)
        {
            try
            {
                // Divine Protection: no deaths
                if (lossType == Eremite.Characters.Villagers.VillagerLossType.Death && _fcProtectionActive)
                    return false;
                // Fervent Worship: no leaving
                if (lossType == Eremite.Characters.Villagers.VillagerLossType.Leave && _fcWorshipActive)
                    return false;
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR FC_ShouldAllowLoss: " + e.Message); }
            // On any exception the loss is allowed, so an error never leaves a villager stuck
            // half-removed.
            return true;
        }

        // Right before BuildingsPickScreen.Show(state) executes:
        // raise maxInOffer so more buildings can be picked.
        /// <summary>
        /// Runs as a prefix so the cap is set before Show fills the offer slots.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.View.Menu.Pick.BuildingsPickScreen), "Show")]
        [HarmonyPrefix]
        private static void ExpandStartingPicks(Eremite.View.Menu.Pick.BuildingsPickScreen __instance)
        {
            // Runs before Show builds its slots, so the layout uses the raised limit.
            __instance.maxInOffer = FCConfig.EmbarkMaxPicks.Value;
        }

        /// <summary>
        /// True if the embark effect unlocks a gathering / farming building, either
        /// through its building effect model or a "... Blueprint" name.
        /// First resolves the name as a building effect and tests its building. Failing that, it
        /// strips a blueprint suffix and looks up the remainder as a building: "Herb Farm
        /// Blueprint" tries "Herb Farm". Lookup exceptions are swallowed, and such names count as
        /// not matching.
        /// </summary>
        private static bool IsGatherOrFarmEffect(string effectName)
        {
            if (string.IsNullOrEmpty(effectName)) return false;
            Eremite.Model.Settings s = MainController.Instance.Settings;
            if (s == null) return false;

            try
            {
                // The building effect model is checked first; the name-suffix fallback runs only
                // if the effect is not a building effect or throws.
                var be = s.GetEffect(effectName) as Eremite.Model.Effects.BaseBuildingEffectModel;
                if (be != null && be.building != null)
                    return IsGatherOrFarm(be.building);
            }
            catch { }

            // Tried in order; e.g. "Trapper's Camp Blueprint" with suffix " Blueprint" gives base
            // name "Trapper's Camp".
            string[] suffixes = { " Blueprint", "Blueprint", " blueprint", " blueprint " };
            foreach (var suffix in suffixes)
            {
                if (effectName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    string baseName = effectName.Substring(0, effectName.Length - suffix.Length).Trim();
                    // A name that is only the suffix leaves an empty base name and is skipped.
                    if (baseName.Length == 0) continue;
                    try
                    {
                        var target = s.GetBuilding(baseName);
                        if (target != null && IsGatherOrFarm(target)) return true;
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Auto-unlocked buildings are removed from the embark building options.
        /// Drops embark building choices that will be auto-unlocked anyway, so picks are not spent
        /// on them.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.Services.MetaStateService), "CreateEmbarkBonuses")]
        [HarmonyPostfix]
        private static void FilterEmbarkBuildingOptions(ref Eremite.Model.State.EmbarkBonusesState __result)
        {
            try
            {
                if (__result == null || __result.buildingsOptions == null) return;

                Eremite.Model.Settings settings = MainController.Instance.Settings;
                if (settings == null) return;

                int before = __result.buildingsOptions.Count;
                var removed = new System.Collections.Generic.List<string>();
                // Removes in place from the state the game returns, so the picks screen never sees
                // auto-unlocked buildings.
                __result.buildingsOptions.RemoveAll(opt =>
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
                if (removed.Count > 0)
                    LogDebug($"FC removed {removed.Count}/{before} building start-picks: " + string.Join(",", removed));
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("FC ERR FilterEmbarkBuildingOptions: " + ex.Message);
            }
        }

        private static bool IsGatherOrFarm(Eremite.Buildings.BuildingModel b)
        {
            // Only these four model types count; derived types of them match too, since "is" is
            // used.
            if (b is Eremite.Buildings.CampModel) return true;           // camps
            if (b is Eremite.Buildings.GathererHutModel) return true;    // gatherer huts
            if (b is Eremite.Buildings.FishingHutModel) return true;     // fishing huts
            if (b is Eremite.Buildings.FarmModel) return true;           // farms
            return false;
        }

        /// <summary>
        /// Planting-type display-name keywords (greenhouse / forester type buildings).
        /// </summary>
        private static readonly string[] PlantingDisplayKeywords = new string[]
        {
            "温室", "护林", "greenhouse", "forester", "grove",
        };

        private static bool IsPlantingByDisplayName(Eremite.Buildings.BuildingModel b)
        {
            try
            {
                string dn = b.displayName != null ? b.displayName.Text : null;
                if (string.IsNullOrEmpty(dn)) return false;
                // Matching is on the lower-cased localised display name, so it depends on the game
                // language being Chinese or English.
                string low = dn.ToLowerInvariant();
                foreach (var kw in PlantingDisplayKeywords)
                    if (low.Contains(kw)) return true;
            }
            catch { }
            return false;
        }

        // -----------------------------------------------------------------
        // Query-only unlocks: added to the content state on loading so that they
        // count as unlocked, while the shop filter still lets them through.
        // -----------------------------------------------------------------
        private static readonly string[] QueryOnlyUnlockNames = new string[]
        {
            "Homestead",
        };

        /// <summary>
        /// Buildings never offered in the shop.
        /// </summary>
        private static readonly string[] NonShopBuildingNames = new string[]
        {
            "Homestead",
        };

        /// <summary>
        /// On content loading: create the Town Hall if needed, add query-only unlocks
        /// to the content state and put the Town Hall into the building pool.
        /// Postfix on content loading. Town hall creation is attempted until it has either
        /// registered or failed. Query-only names are added to the unlocked list only if the
        /// settings define them. CacheProperties is rerun only when something was added, so cached
        /// data matches the list.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.Services.GameContentService), "OnLoading")]
        [HarmonyPostfix]
        private static void InjectQueryOnlyBuildings(Eremite.Services.GameContentService __instance)
        {
            try
            {
                _fcContentSvc = __instance;

                // Retried here because Awake may have run before the settings catalogue existed.
                if (!_fcTownHallRegistered && !_fcTownHallFailed)
                    CreateTownHall();

                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                var content = __instance != null ? __instance.State : null;
                // Without settings or a content state the query-only unlocks and pool injection
                // are skipped; the tick hook retries the Town Hall later.
                if (settings == null || content == null || content.buildings == null) return;

                bool changed = false;
                var added = new System.Collections.Generic.List<string>();
                foreach (var name in QueryOnlyUnlockNames)
                {
                    if (settings.GetBuilding(name) == null) continue;
                    // Contains check keeps the list free of duplicates across repeated loads.
                    if (content.buildings.Contains(name)) continue;
                    content.buildings.Add(name);
                    added.Add(name);
                    changed = true;
                }
                // The cache is refreshed only if a name was added, so the native unlock lookup
                // sees the new entries.
                if (changed) __instance.CacheProperties();
                // Town Hall pool injection: retried in RetryTownHallPoolInjection if this is too early
                InjectTownHallIntoPool(__instance);
            }
            catch (Exception ex) { LogDebug("FC ERR InjectQueryOnlyBuildings: " + ex.Message); }
        }

        /// <summary>
        /// Remove duplicate names in place, keeping the first occurrence.
        /// Removes duplicates in place while keeping the first occurrence and dropping nulls, using
        /// ordinal comparison. For example, [A, B, A, null, C] becomes [A, B, C].
        /// </summary>
        private static void DedupeNames(System.Collections.Generic.List<string> list)
        {
            if (list == null) return;
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // w is the write index; e.g. [A,B,A,null,C] becomes [A,B,C] with w=3, then the tail is
            // cut.
            int w = 0;
            for (int i = 0; i < list.Count; i++)
            {
                string n = list[i];
                // Null entries are dropped, not kept.
                if (n == null) continue;
                if (seen.Add(n)) list[w++] = n;
            }
            if (w < list.Count) list.RemoveRange(w, list.Count - w);
        }

        /// <summary>
        /// Makes the Town Hall, query-only unlocks and gathering / farming / planting /
        /// advanced buildings report as unlocked.
        /// Only turns false into true, so no unlock the game grants is ever revoked.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.Services.GameContentService), nameof(GameContentService.IsUnlocked))]
        [HarmonyPostfix]
        private static void AutoUnlockBuildings(Eremite.Services.GameContentService __instance, BuildingModel building, ref bool __result)
        {
            try
            {
                // Only ever turns false into true; a building the game already unlocks is
                // untouched.
                if (__result) return;       // already unlocked
                if (building == null) return;
                if (IsAutoUnlocked(building)) __result = true;
            }
            catch { }
        }

        // Free upgrades: upgradable buildings need no goods to upgrade and none are removed.
        /// <summary>
        /// For buildings IsFreeUpgradeBuilding selects, the goods check is skipped and always
        /// reports the goods as available.
        /// </summary>
        [HarmonyPatch(typeof(UpgradableBuilding), nameof(UpgradableBuilding.AllGoodsAvailableFor))]
        [HarmonyPrefix]
        private static bool FreeUpgrade_AllGoodsAvailableFor(UpgradableBuilding __instance, ref bool __result)
        {
            // Reports all goods present and skips the native check, so the upgrade button stays
            // enabled.
            if (IsFreeUpgradeBuilding(__instance)) { __result = true; return false; }
            return true;
        }

        /// <summary>
        /// Hide the required goods area of the upgrade panel for free-upgrade buildings.
        /// </summary>
        [HarmonyPatch(typeof(BuildingUpgradesPanel), nameof(BuildingUpgradesPanel.SetUpGoods))]
        [HarmonyPostfix]
        private static void FreeUpgrade_SetUpGoods(BuildingUpgradesPanel __instance)
        {
            try
            {
                // Field: building
                var fb = AccessTools.Field(typeof(BuildingUpgradesPanel), "building");
                // The building is read through reflection from a non-public field; if the field is
                // missing nothing is hidden.
                var building = fb != null ? fb.GetValue(__instance) as UpgradableBuilding : null;
                if (building == null) return;
                if (!IsFreeUpgradeBuilding(building)) return;
                HideGoodsArea(__instance);
            }
            catch (Exception ex) { Instance.Logger.LogError("FC UPGRADE-PANEL: " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // Upgrade diagnostics: pipes in storage before and after an upgrade click.
        // ---- Pipes diagnostics ----
        [HarmonyPatch(typeof(BuildingUpgradesPanel), "UpgradeClicked")]
        [HarmonyPrefix]
        private static void Diag_PipesBeforeUpgrade()
        {
            try { LogDebug("FC PIPES before upgrade: " + PipeAmount()); }
            catch { }
        }

        [HarmonyPatch(typeof(BuildingUpgradesPanel), "UpgradeClicked")]
        [HarmonyPostfix]
        private static void Diag_PipesAfterUpgrade()
        {
            try { LogDebug("FC PIPES after upgrade: " + PipeAmount()); }
            catch { }
        }

        // Every upgradable building upgrades without resources.
        private static bool IsFreeUpgradeBuilding(UpgradableBuilding b)
        {
            // Every non-null upgradable building counts, so all upgrade-cost patches apply
            // everywhere.
            // Null returns false, so the reflection-based panel hooks fall through when the
            // building can't be read. Every other building qualifies.
            return b != null;
        }

        /// <summary>
        /// This is compiled away unless DEBUG is defined, so release builds never consume the log
        /// budget.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugLogProduction(Building building, int multiplier)
        {
            // Only the first 24 boosts are logged per session to keep logs small.
            if (_hearthProductionLogBudget <= 0) return;
            _hearthProductionLogBudget--;
            LogDebug("FC HEARTH production x" + multiplier + " for " + (building != null ? building.name : "null"));
        }

        private static int GetAncientHearthLevel()
        {
            try
            {
                var bs = Eremite.GameMB.BuildingsService;
                if (bs == null) return 1;
                // The main hearth wins. Without one, the highest level among all hearths is used,
                // and every path returns at least 1.
                var main = bs.GetMainHearth();
                // The main hearth's level is used when present; other hearths are consulted only
                // without it.
                if (main != null) return Mathf.Max(1, main.GetCurrentLevel());
                int best = 0;
                if (bs.Hearths != null)
                {
                    foreach (var kv in bs.Hearths)
                    {
                        var hearth = kv.Value;
                        if (hearth == null) continue;
                        best = Mathf.Max(best, hearth.GetCurrentLevel());
                    }
                }
                // Level never drops below 1, so the level 1 multiplier is the floor.
                return Mathf.Max(1, best);
            }
            catch { return 1; }
        }

        // ---------- Defeats leave no trace ----------
        [HarmonyPatch(typeof(GameHistoryCreator), "SaveHistory")]
        [HarmonyPrefix]
        private static bool SkipDefeatHistory(bool __0)
        {
            try
            {
                // __0 is the win flag; a defeat skips the original so no history entry is saved.
                if (!__0) return false;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR SkipDefeatHistory: " + ex.Message); }
            return true;
        }

        [HarmonyPatch(typeof(StatsService), "GameFinished")]
        [HarmonyPrefix]
        private static bool SkipDefeatStats(bool __0)
        {
            try
            {
                if (!__0) return false;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR SkipDefeatStats: " + ex.Message); }
            return true;
        }

        [HarmonyPatch(typeof(CycleStateGameUpdater), "AddFailedCity")]
        [HarmonyPrefix]
        private static bool SkipFailedCity(bool __0)
        {
            try
            {
                // A failed city is never recorded when the game was lost.
                if (!__0) return false;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR SkipFailedCity: " + ex.Message); }
            return true;
        }

        [HarmonyPatch(typeof(WorldStateService), "FixState")]
        [HarmonyPostfix]
        private static void ClearFailedCities(Eremite.WorldMap.WorldState __result)
        {
            try
            {
                // Clears failed cities already stored in older world states when they load.
                if (__result != null && __result.failedCities != null && __result.failedCities.Count > 0)
                    __result.failedCities.Clear();
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR ClearFailedCities: " + ex.Message); }
        }

        [HarmonyPatch(typeof(CycleStateGameUpdater), "GameFinished")]
        [HarmonyPrefix]
        private static bool SkipDefeatCycleProgress(bool __0)
        {
            try
            {
                // On defeat the cycle's game-finished step is skipped entirely.
                if (!__0) return false;
                _suppressCycleYears = false;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR SkipDefeatCycleProgress: " + ex.Message); }
            return true;
        }

        [HarmonyPatch(typeof(CycleStateGameUpdater), "AddYears")]
        [HarmonyPrefix]
        private static bool GuardAddYears()
        {
            try
            {
                // While set, yearly progress is not added; only a won game clears it.
                if (_suppressCycleYears) return false;
                return true;
            }
            catch (Exception ex) { Instance.Logger.LogError("FC ERR GuardAddYears: " + ex.Message); }
            return true;
        }

        // ---------- Drag placing of fertile soil spawners ----------
        private static void LogSpawnerCandidate(BuildingModel model)
        {
            if (model == null) return;
            string name = model.Name ?? string.Empty;
            string typeName = model.GetType().Name;
            // Any spawner model or a name with one of these words is logged, a wider set than the
            // drag filter.
            bool candidate = model is SpawnerModel
                || name.IndexOf("Spawner", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Biome", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Soil", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Fertile", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!candidate) return;
            string display = string.Empty;
            try { display = model.displayName == null ? string.Empty : model.displayName.Text; } catch { }
            LogDebug("FC SPAWNER candidate: " + name + " type=" + typeName + " display=" + display);
        }

        private static bool IsDragPlacingSpawner(BuildingModel model)
        {
            if (model == null || !(model is SpawnerModel)) return false;
            string name = model.Name ?? string.Empty;
            foreach (var n in DragPlacingSpawnerNames)
                if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                string dn = model.displayName != null ? model.displayName.Text : null;
                if (!string.IsNullOrEmpty(dn))
                {
                    foreach (var kw in DragPlacingSpawnerDisplayKeywords)
                        if (dn.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        // Spawner placement uses a group request so a drag covers many tiles.
        [HarmonyPatch(typeof(BuildingsPanel), "CreateRequest")]
        [HarmonyPrefix]
        private static bool CreateRequest_DragPlacingSpawner(BuildingModel __0, BuildingsPanel __instance, ref IBuildingRequest __result)
        {
            try
            {
                // Cleared on every request so a previous drag cannot leave free-tile placement on
                // for another building.
                ActiveDragSpawner = null;
                LogSpawnerCandidate(__0);
                if (!IsDragPlacingSpawner(__0)) return true;

                IConstructionPlanner planner = null;
                var plannerField = AccessTools.Field(typeof(BuildingsPanel), "fieldsPlanner");
                if (plannerField != null)
                    planner = plannerField.GetValue(__instance) as IConstructionPlanner;
                // Any missing reflected member falls back to the native request instead of failing
                // placement.
                if (planner == null) return true;

                var finishedMethod = AccessTools.Method(typeof(BuildingsPanel), "PlacingFinished");
                if (finishedMethod == null) return true;
                // PlacingFinished is bound to this panel so the panel closes its placing mode when
                // the group ends.
                var onFinished = (Action)Delegate.CreateDelegate(typeof(Action), __instance, finishedMethod);

                var spawnerModel = (SpawnerModel)__0;
                __result = new SpawnerGroupRequest(spawnerModel, planner, onFinished);
                // Set only after the request exists, so the free-tile check is active just for
                // this drag.
                ActiveDragSpawner = spawnerModel;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        [HarmonyPatch(typeof(GroupRequest), "Dispose")]
        [HarmonyPostfix]
        private static void Dispose_ClearDragSpawner(object __instance)
        {
            // Only our request clears the flag; other group requests leave it alone.
            if (__instance is SpawnerGroupRequest)
                ActiveDragSpawner = null;
        }

        [HarmonyPatch(typeof(FieldsPlanner), "IsAvaiable")]
        [HarmonyPrefix]
        private static bool IsAvaiable_AllowAnyFreeTile(int __0, int __1, ref bool __result)
        {
            if (ActiveDragSpawner == null) return true;
            try
            {
                // During a spawner drag a tile is valid exactly when the map field is empty; other
                // planner rules are ignored.
                __result = Eremite.GameMB.MapService.IsFieldEmpty(new Vector2Int(__0, __1));
            }
            catch (Exception)
            {
                __result = false;
            }
            return false;
        }
    }
}
