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
    [BepInPlugin("WelroDex", "WelroDex", "1.0.7")]
    [BepInDependency("API", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;

        private Harmony harmony;

        // Logging helpers used by external mod-compat fixes
        internal static void LogInfo(string msg)
        {
            try { Plugin.Instance?.Logger?.LogInfo(msg); } catch { }
        }

        internal static void LogError(string msg)
        {
            try { Plugin.Instance?.Logger?.LogError(msg); } catch { }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        internal static void LogDebug(string msg)
        {
            // Compiled out of Release builds by the Conditional attribute, so the arguments are
            // not even evaluated there.
            Instance.Logger.LogInfo(msg);
        }

        // Verbose file logging for diagnostics (DEBUG builds only). Compiled out in Release.
        private const string LayoutLogPath = @"C:\Users\devuser\Doubao\chats\2026-11-07\new-chat\fc_diag.txt";

        /// <summary>
        /// Every call is removed in Release builds, including the string building done in the
        /// argument.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void FileLog(string msg)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LayoutLogPath);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // Appends one line per call; the file is never truncated, so it grows across
                // sessions.
                System.IO.File.AppendAllText(LayoutLogPath, msg + "\n");
            }
            catch { }
            // The same message also goes to the BepInEx log with a "[DIAG]" prefix, even if the
            // file write failed.
            try { Plugin.Instance?.Logger?.LogInfo("[DIAG] " + msg); } catch { }
        }

        // ---------- Native building panel diagnostic ----------
        // Dumps the UI hierarchy, sprites and button components of the first
        // native building panel that is set up.
        private static bool _fcNativePanelDumped;
        internal static void DumpNativePanelOnce(Transform root)
        {
            // Only the first non-null root is dumped; the flag is set before the walk, so a
            // failing dump is never retried.
            if (_fcNativePanelDumped || root == null) return;   // FIRST building panel only
            _fcNativePanelDumped = true;
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("==== NATIVE PANEL DUMP (TownHall reference) ====");
                WalkUI(root, 0, sb);
                FileLog(sb.ToString());
            }
            catch (Exception ex) { FileLog("ERR DumpNativePanelOnce: " + ex.Message); }
        }

        private static void WalkUI(Transform t, int depth, System.Text.StringBuilder sb)
        {
            // Depth stops at 5 and output at about 150000 characters, so a deep or wide panel
            // cannot produce an unbounded log entry.
            if (t == null || depth > 5 || sb.Length > 150000) return;
            try
            {
                sb.Append(' ', depth * 2).Append('[').Append(t.gameObject.name).Append(']');
                if (!t.gameObject.activeSelf) sb.Append(" inactive");
                var img = t.GetComponent<UnityEngine.UI.Image>();
                if (img != null)
                    sb.Append(" img(spr=").Append(img.sprite != null ? img.sprite.name : "null")
                      .Append(", type=").Append(img.type).Append(", c=").Append(img.color).Append(')');
                var tmp = t.GetComponent<TMPro.TMP_Text>();
                if (tmp != null)
                    sb.Append(" tmp(\"").Append((tmp.text ?? "").Replace("\n", "\\n"))
                      .Append("\" font=").Append(tmp.font != null ? tmp.font.name : "null")
                      .Append(" size=").Append(tmp.fontSize).Append(" c=").Append(tmp.color).Append(')');
                if (t.GetComponent<UnityEngine.UI.Button>() != null) sb.Append(" <BUTTON>");
                if (t.GetComponent<UnityEngine.UI.ScrollRect>() != null) sb.Append(" <SCROLL>");
                sb.AppendLine();
                // Children are visited in sibling order, so the dump reads top-down like the
                // hierarchy window.
                for (int i = 0; i < t.childCount; i++) WalkUI(t.GetChild(i), depth + 1, sb);
            }
            catch { }
        }

        // ---------- Image diagnostic ----------
        private static void DumpImages(GameObject go, string tag)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("IMAGES[" + tag + "] go=" + go.name);
                foreach (var im in go.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    sb.Append(string.Format(" |[{0} spr={1} act={2} mat={3}]",
                        im.gameObject.name, im.sprite?.name, im.gameObject.activeSelf, im.material != null));
                FileLog(sb.ToString());
            }
            catch (Exception ex) { FileLog("ERR DumpImages: " + ex.Message); }
        }

        // Dump the rect tree of the pick screen (position, height and world Y of each node).
        private static void DumpTree(BuildingsPickScreen __instance, string tag)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("TREE[" + tag + "] root=" + __instance.gameObject.name);
                DumpNode(sb, __instance.transform as RectTransform, 0, 3);
                FileLog(sb.ToString());
            }
            catch (Exception ex) { FileLog("ERR DumpTree: " + ex.Message); }
        }
        private static void DumpNode(System.Text.StringBuilder sb, RectTransform rt, int depth, int maxDepth)
        {
            // maxDepth counts from the screen root; DumpTree passes 3, so only four levels are
            // listed.
            if (rt == null || depth > maxDepth) return;
            sb.Append(string.Format(" |{0}[{1} apY={2:F0} h={3:F0} worldY={4:F0}]",
                new string('.', depth), rt.name, rt.anchoredPosition.y, rt.rect.height, rt.position.y));
            foreach (Transform ch in rt)
                DumpNode(sb, ch as RectTransform, depth + 1, maxDepth);
        }

        // ---------- Custom cornerstones: Fervent Worship / Divine Protection ----------
        //
        // Both are ATS_API HookedEffectModel assets obtained as cornerstones. Their
        // effect is implemented by the villager loss prefixes below, which are gated
        // on the cornerstone being active in the current save.

        // stable mod-owned names
        internal const string FC_WorshipBuilderName   = "WelroDex Fervent Worship";
        internal const string FC_ProtectionBuilderName = "WelroDex Divine Protection";
        private static string _fcWorshipEffectName;       // ATS_API HookedEffectModel name
        private static string _fcProtectionEffectName;
        private static HookedEffectModel _fcWorshipModel; // strong ref to the ATS_API HookedEffectModel asset
        private static HookedEffectModel _fcProtectionModel;
        private static bool _fcCornerstonesRegistered;    // ATS_API asset created this session
        private static bool _fcCornerstonesFailed;        // hard-off (skip retry) if creation threw
        // True only if the save genuinely has the corresponding perk ACTIVE
        // (refreshed at each GameController.StartGame).
        private static bool _fcWorshipActive;
        private static bool _fcProtectionActive;

        private const string PathGameContentServiceIsUnlocked = "IsUnlocked";

        static bool _metaCampsCleaned = false;

        // ---------- Low-tier camps removed from the meta content and the shop ----------
        private static readonly string[] LowTierCampNames = new string[]
        {
            "Primitive Forager's Camp",
            "Primitive Herbalist's Camp",
            "Primitive Trapper's Camp",
            "Primitive Fishing Hut",
        };

        // ---------- Radial slot layout ----------
        const float SlotRadius = 125f;

        // ---------- Yearly progress suppression ----------
        private static bool _suppressCycleYears;

        // ---------- Drag placing of fertile soil spawners ----------
        // While a spawner drag request is active, any empty field is a valid tile.
        private static Eremite.Buildings.SpawnerModel ActiveDragSpawner;

        // Max tiles spawned in ONE drag (safety valve).
        private const int DragPlacingMaxTilesPerDrag = 400;

        private const bool VerboseSpawnerDragDiagnostics = true;

        private static readonly string[] DragPlacingSpawnerNames = new string[] { "Biome Grass Spawner" };

        private static readonly string[] DragPlacingSpawnerDisplayKeywords = new string[]
        {
            "沃土", "肥沃", "Fertile Soil", "FertileSoil", "Fertile",
        };

        // -----------------------------------------------------------------
        // Town Hall (institution building). Build cost is in Wood; each recruit
        // costs Amber and brings ONE villager of ANY race (chosen from a popup).
        // -----------------------------------------------------------------
        internal const string FC_TownHallBuilderName = "WelroDex Town Hall";
        internal const string FC_TownHallCurrency = "[Valuable] Amber";      // recruit cost/currency
        internal const string FC_TownHallCostGood = "[Mat Raw] Wood";          // good required to build
        internal const int FC_TownHallPrice = 2;                           // 2 Amber per recruit
        private const string FC_LookTemplateName = "Holy Temple";            // shape/icon template

        internal static ATS_API.Buildings.InstitutionBuildingBuilder _fcTownHallBuilder;
        internal static string _fcTownHallName;
        private static bool _fcTownHallRegistered;
        private static bool _fcTownHallFailed;
        private static bool _fcTownHallPoolDone;
        private static Eremite.Services.GameContentService _fcContentSvc;
        private static bool _fcLookApplied;

        private static int _hearthProductionLogBudget = 24;

        private void Awake()
        {
            Instance = this;
            FCConfig.Init(Config);
            CreateCustomCornerstones();
            CreateTownHall();
            // Patches every Harmony-attributed method in Plugin, across all partial files; the
            // cornerstones and Town Hall are registered first so the patches can rely on their
            // names.
            harmony = Harmony.CreateAndPatchAll(typeof(Plugin));
            // Runs after the plugin's own patches are applied, sharing the same Harmony instance.
            ApiSaveCompat.Install(harmony);
            Instance.Logger.LogInfo("Plugin WelroDex is loaded!");
        }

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

                _fcCornerstonesRegistered = true;
                Instance.Logger.LogInfo("FC CORNERSTONE registered: " + _fcWorshipEffectName + " / " + _fcProtectionEffectName);
            }
            catch (Exception e)
            {
                _fcCornerstonesFailed = true;
                Instance.Logger.LogError("FC ERR CreateCustomCornerstones: " + e);
            }
        }

        private static ATS_API.Effects.HookedEffectBuilder CreateFerventWorship()
        {
            var b = new ATS_API.Effects.HookedEffectBuilder(
                "WelroDex", FC_WorshipBuilderName,
                FC_IconPath("fc_blue_dragon.png"));

            b.SetPositive(true);
            b.SetRarity(Eremite.Model.EffectRarity.Legendary);
            // The argument 100 is passed as the cornerstone draw weight, and the draw limit of 1
            // keeps each from appearing twice in one draw.
            b.SetObtainedAsCornerstone(100);
            b.SetAvailableInAllBiomesAndSeasons();
            b.SetDrawLimit(1);
            b.SetLabel("WelroDex", SystemLanguage.English);
            b.SetLabel("\u68EE\u6797\u9020\u7269\u4E3B", SystemLanguage.ChineseSimplified);
            b.SetDisplayName("WelroDex's Fervent Worship", SystemLanguage.English);
            b.SetDescription("The settlers of this town worship the WelroDex with such fervor that they no longer wish to leave. Villagers never leave the settlement.", SystemLanguage.English);
            b.SetDisplayName("\u68EE\u6797\u9020\u7269\u4E3B\u7684\u72c2\u70ed\u5d07\u62dc", SystemLanguage.ChineseSimplified);
            b.SetDescription("\u5b9a\u5c45\u70b9\u7684\u5c45\u6c11\u5bf9\u68EE\u6797\u9020\u7269\u4E3B\u72c2\u70ed\u5d07\u62dc\uff0c\u56E0\u6B64\u4E0D\u4F1A\u60F3\u8981\u79BB\u5F00\u3002", SystemLanguage.ChineseSimplified);

            return b;
        }

        private static ATS_API.Effects.HookedEffectBuilder CreateDivineProtection()
        {
            var b = new ATS_API.Effects.HookedEffectBuilder(
                "WelroDex", FC_ProtectionBuilderName,
                FC_IconPath("fc_gold_dragon.png"));

            b.SetPositive(true);
            b.SetRarity(Eremite.Model.EffectRarity.Legendary);
            b.SetObtainedAsCornerstone(100);
            b.SetAvailableInAllBiomesAndSeasons();
            b.SetDrawLimit(1);
            b.SetLabel("WelroDex", SystemLanguage.English);
            b.SetLabel("\u68EE\u6797\u9020\u7269\u4E3B", SystemLanguage.ChineseSimplified);
            b.SetDisplayName("WelroDex's Divine Protection", SystemLanguage.English);
            b.SetDescription("The WelroDex watches over this town, so its settlers cannot die abnormally. Villagers never die from starvation, disease, events or assaults.", SystemLanguage.English);
            b.SetDisplayName("森林造物主的神圣庇佑", SystemLanguage.ChineseSimplified);
            b.SetDescription("森林造物主庇护着定居点的居民，因此定居点的居民不会异常死去。", SystemLanguage.ChineseSimplified);

            return b;
        }

        // Icons live next to the plugin assembly under the physical Assets folder.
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
        [HarmonyPatch(typeof(Villager), "Die", new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        private static bool FC_BlockVillagerLoss(VillagerLossType __0)
        {
            // Returning false skips the original Die, so the villager stays; __0 is the loss type,
            // first parameter.
            return FC_ShouldAllowLoss(__0);
        }

        [HarmonyPatch(typeof(Villager), "DieAsync", new Type[] { typeof(VillagerLossType), typeof(string), typeof(bool), typeof(float), typeof(Eremite.Model.Sound.SoundModel) })]
        [HarmonyPrefix]
        private static bool FC_BlockVillagerLossAsync(VillagerLossType __0)
        {
            // DieAsync is guarded separately so the async path cannot bypass the block.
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

        // ---------- Embark: preparation points and picks ----------
        [HarmonyPatch(typeof(Eremite.Controller.MainController), "OnServicesReady")]
        [HarmonyPostfix]
        private static void SetStartingPreparationPoints()
        {
            try
            {
                var settings = MainController.Instance.Settings;
                if (settings == null || settings.embarkConfig == null)
                {
                    Instance.Logger.LogError("Could not find embarkConfig to change starting preparation points!");
                    return;
                }

                int n = FCConfig.EmbarkPreparationPoints.Value;
                // Overwrites the base value each time services become ready; the config value
                // replaces, not adds to, the game default.
                settings.embarkConfig.preparationPoints = n;
            }
            catch (Exception ex)
            {
                Instance.Logger.LogError("Failed to change starting preparation points: " + ex.Message);
            }
        }

        // Right before BuildingsPickScreen.Show(state) executes:
        // raise maxInOffer so more buildings can be picked.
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

        private static bool IsQueryOnlyUnlock(Eremite.Buildings.BuildingModel b)
        {
            if (b == null) return false;
            string name = b.Name ?? "";
            foreach (var n in QueryOnlyUnlockNames)
                if (string.Equals(name, n, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Null counts as denied, so a missing model is never offered or auto-unlocked.
        /// </summary>
        private static bool IsDeniedBuilding(Eremite.Buildings.BuildingModel b)
        {
            if (b == null) return true;
            string name = b.Name ?? "";
            foreach (var n in NonShopBuildingNames)
                if (string.Equals(name, n, StringComparison.Ordinal)) return true;
            // Prefix and suffix matches are ordinal, so case must match exactly.
            if (name.StartsWith("Ruined", System.StringComparison.Ordinal)) return true;
            if (name.EndsWith("(no reward)", System.StringComparison.Ordinal)) return true; // no reward variants
            return false;
        }

        private static bool IsAutoUnlockCandidate(Eremite.Buildings.BuildingModel b)
        {
            if (b == null) return false;
            if (IsDeniedBuilding(b)) return false;
            // The grass biome spawner is always unlocked from the start.
            if (b.Name == "Biome Grass Spawner") return true;
            return IsGatherOrFarm(b) || IsPlantingByDisplayName(b);
        }

        // Denied buildings are hidden from the shop; query-only unlocks stay visible to the native check.
        [HarmonyPatch(typeof(Eremite.Services.ConstructionService), "ShouldShowInShop")]
        [HarmonyPrefix]
        private static bool HideNonShopBuildings(Eremite.Buildings.BuildingModel __0, ref bool __result)
        {
            try
            {
                if (__0 == null) return true;
                // Query-only unlocks return before the deny check, though they also appear in
                // NonShopBuildingNames; the native check then decides.
                if (IsQueryOnlyUnlock(__0)) return true;
                if (IsDeniedBuilding(__0))
                {
                    // Skips the original and later prefixes see __result false; the Town Hall
                    // postfix can still turn it back to true.
                    __result = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// On content loading: create the Town Hall if needed, add query-only unlocks
        /// to the content state and put the Town Hall into the building pool.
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

        /// <summary>Adds gathering, farming and planting buildings to the unlocked and essential meta content.</summary>
        [HarmonyPatch(typeof(Eremite.Services.MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        private static void AddAutoUnlockedBuildings()
        {
            try
            {
                var content = Eremite.MB.MetaStateService.Content;
                if (content == null)
                {
                    Instance.Logger.LogError("FC AUTOUNLOCK: Content is null, skip.");
                    return;
                }
                var settings = Eremite.Controller.MainController.Instance.Settings;
                var added = new System.Collections.Generic.List<string>();

                // Remove duplicate entries left in older saves.
                int dupRemoved = 0;
                // Duplicates are removed before adding, so counts and Contains checks below work
                // on clean lists.
                if (content.buildings != null) { int before = content.buildings.Count; DedupeNames(content.buildings); dupRemoved += before - content.buildings.Count; }
                if (content.essentialBuildings != null) { int before = content.essentialBuildings.Count; DedupeNames(content.essentialBuildings); dupRemoved += before - content.essentialBuildings.Count; }
                if (dupRemoved > 0)
                    LogDebug($"FC AUTOUNLOCK: removed {dupRemoved} duplicate building entries.");

                var toUnlock = new System.Collections.Generic.List<string>();
                if (settings != null && settings.Buildings != null)
                {
                    foreach (var b in settings.Buildings)
                    {
                        if (b == null) continue;
                        if (string.IsNullOrEmpty(b.Name)) continue;
                        if (IsAutoUnlockCandidate(b))
                            toUnlock.Add(b.Name);
                    }
                }
                foreach (var n in toUnlock)
                {
                    // buildings and essentialBuildings are updated independently; "added" counts
                    // only new essential entries.
                    if (!content.buildings.Contains(n))
                    {
                        content.buildings.Add(n);
                    }
                    if (!content.essentialBuildings.Contains(n))
                    {
                        content.essentialBuildings.Add(n);
                        added.Add(n);
                    }
                }
                LogDebug($"FC AUTOUNLOCK (new game): buildings +{toUnlock.Count}, essential +{added.Count}");
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR AddAutoUnlockedBuildings: " + e.Message); }
        }

        /// <summary>
        /// Makes the Town Hall, query-only unlocks and gathering / farming / planting /
        /// advanced buildings report as unlocked.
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

        private static bool IsAutoUnlocked(Eremite.Buildings.BuildingModel b)
        {
            if (b == null) return false;
            // The Town Hall and query-only unlocks are checked before the deny list, so they win
            // even if their names are denied.
            if (FC_IsTownHall(b)) return true;
            if (IsQueryOnlyUnlock(b)) return true;
            if (IsDeniedBuilding(b)) return false;
            if (b.Name == "Biome Grass Spawner") return true;
            if (IsGatherOrFarm(b) || IsPlantingByDisplayName(b)) return true;

            string dn = null;
            try { dn = b.displayName != null ? b.displayName.Text : null; } catch { }
            string low = (dn ?? "").ToLowerInvariant();
            // Any building whose display name contains "advanced" or its Chinese form is treated
            // as unlocked.
            if (low.Contains("高级") || low.Contains("advanced")) return true;
            return false;
        }

        // Free upgrades: upgradable buildings need no goods to upgrade and none are removed.
        [HarmonyPatch(typeof(UpgradableBuilding), nameof(UpgradableBuilding.AllGoodsAvailableFor))]
        [HarmonyPrefix]
        private static bool FreeUpgrade_AllGoodsAvailableFor(UpgradableBuilding __instance, ref bool __result)
        {
            // Reports all goods present and skips the native check, so the upgrade button stays
            // enabled.
            if (IsFreeUpgradeBuilding(__instance)) { __result = true; return false; }
            return true;
        }
        [HarmonyPatch(typeof(UpgradableBuilding), nameof(UpgradableBuilding.RemoveGoods))]
        [HarmonyPrefix]
        private static bool FreeUpgrade_RemoveGoods(UpgradableBuilding __instance, int __0, System.Func<int, bool> __1)
        { if (IsFreeUpgradeBuilding(__instance)) return false; return true; }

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

        [HarmonyPatch(typeof(UpgradableBuilding), nameof(UpgradableBuilding.CanUpgrade))]
        [HarmonyPrefix]
        private static bool FreeUpgrade_CanUpgrade(UpgradableBuilding __instance, ref bool __result)
        { if (IsFreeUpgradeBuilding(__instance)) { __result = true; return false; } return true; }

        // The panel refresh re-shows the goods area; hide it again.
        [HarmonyPatch(typeof(BuildingUpgradesPanel), "UpdateContent")]
        [HarmonyPostfix]
        private static void FreeUpgrade_UpdateContent(BuildingUpgradesPanel __instance)
        {
            try
            {
                var fb = AccessTools.Field(typeof(BuildingUpgradesPanel), "building");
                var building = fb != null ? fb.GetValue(__instance) as UpgradableBuilding : null;
                if (!IsFreeUpgradeBuilding(building)) return;
                HideGoodsArea(__instance);
            }
            catch { }
        }

        // Rainpunk unlock: strip the price in parentheses from the unlock counter text.
        [HarmonyPatch(typeof(Eremite.Buildings.UI.Rainpunk.BuildingRainpunkPanel), nameof(Eremite.Buildings.UI.Rainpunk.BuildingRainpunkPanel.SetUpUnlockPrice))]
        [HarmonyPostfix]
        private static void StripRainpunkUnlockPrice(Eremite.Buildings.UI.Rainpunk.BuildingRainpunkPanel __instance)
        {
            try
            {
                var tmp = __instance.unlockCounter;
                if (tmp == null) return;
                string t = tmp.text ?? "";
                // Text from the first "(" or full-width "（" onward is cut, e.g. "Unlock (3 Parts)"
                // becomes "Unlock".
                int p = t.IndexOf('(');
                if (p < 0) p = t.IndexOf('（');
                if (p >= 0) tmp.text = t.Substring(0, p).TrimEnd();
            }
            catch (System.Exception ex) { Instance.Logger.LogError("FC STRIP-RAINPUNK-PRICE: " + ex.Message); }
        }

        // Hide the goods layout and the "no goods" text of the upgrade panel.
        private static void HideGoodsArea(BuildingUpgradesPanel panel)
        {
            var fld = typeof(BuildingUpgradesPanel);
            var layout = AccessTools.Field(fld, "goodsLayout")?.GetValue(panel) as UnityEngine.Component;
            var noGoods = AccessTools.Field(fld, "noGoodsText")?.GetValue(panel) as UnityEngine.GameObject;
            // Only active objects are switched off, avoiding needless SetActive calls on each
            // refresh.
            if (layout != null && layout.gameObject.activeSelf) layout.gameObject.SetActive(false);
            if (noGoods != null && noGoods.activeSelf) noGoods.SetActive(false);
        }

        [HarmonyPatch(typeof(Eremite.Buildings.Workshop), "UnlockRainpunk")]
        [HarmonyPrefix]
        private static bool FreeRainpunkUnlock(Eremite.Buildings.Workshop __instance)
        {
            // Unlock rainpunk for free: set the state flag and raise the blackboard event
            // instead of running the native (paid) unlock.
            try
            {
                // The state flag is set before the event so listeners see the workshop already
                // unlocked.
                __instance.state.rainpunkUnlocked = true;
                var bb = Eremite.GameMB.GameBlackboardService;
                if (bb != null)
                {
                    var t = bb.GetType();
                    var _onRpU = AccessTools.Property(t, "OnRainpunkUnlocked")?.GetValue(bb);
                    if (_onRpU != null)
                        AccessTools.Method(_onRpU.GetType(), "OnNext", new[] { typeof(Eremite.Buildings.Workshop) })?.Invoke(_onRpU, new object[] { __instance });
                }
                // Returning false skips the native unlock and its payment.
                return false;
            }
            catch (System.Exception ex)
            {
                Instance.Logger.LogError("FC FREE-RAINPUNK: " + ex.Message);
                // On any error the native unlock runs instead.
                return true;
            }
        }

        // ---------------------------------------------------------------
        // Upgrade diagnostics: pipes in storage before and after an upgrade click.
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

        private static string PipeAmount()
        {
            try { var s = Eremite.GameMB.StorageService; return s == null ? "?" : s.GetAmount("Pipes").ToString(); }
            catch { return "?"; }
        }

        // Every upgradable building upgrades without resources.
        private static bool IsFreeUpgradeBuilding(UpgradableBuilding b)
        {
            // Every non-null upgradable building counts, so all upgrade-cost patches apply
            // everywhere.
            return b != null;
        }

        // After a house upgrade, apply the same upgrade to every other house of the same model.
        [HarmonyPatch(typeof(UpgradableBuilding), "Upgrade")]
        [HarmonyPostfix]
        private static void FreeUpgrade_SyncUpgrade(UpgradableBuilding __instance, int __0, int __1)
        {
            try
            {
                var house = __instance as House;
                if (house == null) return;
                var model = house.BuildingModel;
                if (model == null) return;
                var houses = Eremite.GameMB.BuildingsService.Houses;
                if (houses == null) return;

                // Other houses get the upgrade through the game's own grant and level methods,
                // invoked by reflection, so no goods are charged.
                var grant = AccessTools.Method(typeof(UpgradableBuilding), "GrantUpgrade");
                var rise = AccessTools.Method(typeof(UpgradableBuilding), "RiseLevel");
                foreach (var kv in houses)
                {
                    var other = kv.Value;
                    // The source house is skipped since it was already upgraded by the original
                    // call.
                    if (other == null || other == house) continue;
                    if (other.BuildingModel != model) continue;
                    // Houses at max level are skipped so RiseLevel never goes past the top.
                    if (other.IsMaxLevelReached()) continue;
                    grant?.Invoke(other, new object[] { __0, __1 });
                    rise?.Invoke(other, null);
                }
            }
            catch (Exception ex) { Instance.Logger.LogError("FC SYNC-UPGRADE: " + ex.Message); }
        }

        // ---------- Hearth: max HP, decoration resistance, production boost ----------
        [HarmonyPatch(typeof(EffectsService), "GetHearthMaxHP")]
        [HarmonyPostfix]
        private static void WelroDex_HearthMaxHP_X10(EffectsService __instance, ref int __result)
        {
            try
            {
                var settings = MainController.Instance.Settings;
                if (settings == null) return;
                int baseHp = settings.blightConfig.hearthBaseHP;
                var effects = __instance.Effects;
                if (effects == null) return;
                int bonusHp = effects.hearthBonusHP;
                int decorationHp = 0;
                if (FCConfig.EnableDecorationResistance.Value)
                {
                    try
                    {
                        var bs = Eremite.GameMB.BuildingsService;
                        if (bs != null && bs.Decorations != null)
                        {
                            foreach (var kv in bs.Decorations)
                            {
                                var deco = kv.Value;
                                if (deco == null) continue;
                                var model = deco.BuildingModel as DecorationModel;
                                if (model == null) continue;
                                // Tile count is at least 1; e.g. a 2x2 decoration with 5 per tile
                                // adds 20 HP.
                                int tiles = Mathf.Max(1, model.size.x * model.size.y);
                                int perTile = FCConfig.DecorationGreenPerTile.Value;
                                if (model.tier != null)
                                {
                                    // Tier order 1 is blue, 2 is gold, anything else green.
                                    switch (model.tier.order)
                                    {
                                        case 1: perTile = FCConfig.DecorationBluePerTile.Value; break;
                                        case 2: perTile = FCConfig.DecorationGoldPerTile.Value; break;
                                        default: perTile = FCConfig.DecorationGreenPerTile.Value; break;
                                    }
                                }
                                decorationHp += tiles * perTile;
                            }
                        }
                    }
                    catch (Exception) { }
                }
                // Replaces the game's HP entirely: e.g. base 100, bonus 20, multiplier 3,
                // decorations 40 gives 200; never below 1.
                __result = Mathf.Max(1, baseHp + bonusHp * FCConfig.HearthUpgradeBonusMultiplier.Value + decorationHp);
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(ProductionCalculator), "GetProductionFactor")]
        [HarmonyPostfix]
        private static void HearthBoostPrimaryProduction(Building __0, ref float __result)
        {
            try
            {
                // A factor of zero or less is left alone so stopped production stays stopped.
                if (__result <= 0f) return;
                if (!IsPrimaryGoodProducer(__0)) return;
                int multiplier = GetHearthProductionMultiplier();
                if (multiplier <= 1) return;
                // Multiplies the existing factor, e.g. 1.5 at level 2 with x4 becomes 6.
                __result *= multiplier;
                DebugLogProduction(__0, multiplier);
            }
            catch (Exception) { }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugLogProduction(Building building, int multiplier)
        {
            // Only the first 24 boosts are logged per session to keep logs small.
            if (_hearthProductionLogBudget <= 0) return;
            _hearthProductionLogBudget--;
            LogDebug("FC HEARTH production x" + multiplier + " for " + (building != null ? building.name : "null"));
        }

        private static bool IsPrimaryGoodProducer(Building building)
        {
            if (building == null) return false;
            return building is Camp || building is GathererHut || building is FishingHut || building is Farm || building is RainCatcher;
        }

        private static int GetHearthProductionMultiplier()
        {
            int level = GetAncientHearthLevel();
            if (level >= 3) return FCConfig.HearthLevel3ProductionMultiplier.Value;
            if (level == 2) return FCConfig.HearthLevel2ProductionMultiplier.Value;
            return FCConfig.HearthLevel1ProductionMultiplier.Value;
        }

        private static int GetAncientHearthLevel()
        {
            try
            {
                var bs = Eremite.GameMB.BuildingsService;
                if (bs == null) return 1;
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

        // ---------- Decorations add resolve ----------
        [HarmonyPatch(typeof(ResolveService), "GetResolveFor")]
        [HarmonyPostfix]
        private static void DecorationResolveBonus(ref float __result)
        {
            try
            {
                int bonus = GetDecorationResolveBonus();
                // A total of zero or below adds nothing; the bonus is added to every resolve
                // query.
                if (bonus > 0) __result += bonus;
            }
            catch (Exception) { }
        }

        private static int GetDecorationResolveBonus()
        {
            try
            {
                var bs = Eremite.GameMB.BuildingsService;
                if (bs == null || bs.Decorations == null) return 0;
                int total = 0;
                foreach (var kv in bs.Decorations)
                {
                    var deco = kv.Value;
                    if (deco == null) continue;
                    var model = deco.BuildingModel as DecorationModel;
                    if (model == null) continue;
                    int tiles = Mathf.Max(1, model.size.x * model.size.y);
                    int perTile = FCConfig.DecorationGreenResolvePerTile.Value;
                    if (model.tier != null)
                    {
                        switch (model.tier.order)
                        {
                            case 1: perTile = FCConfig.DecorationBlueResolvePerTile.Value; break;
                            case 2: perTile = FCConfig.DecorationGoldResolvePerTile.Value; break;
                            default: perTile = FCConfig.DecorationGreenResolvePerTile.Value; break;
                        }
                    }
                    total += tiles * perTile;
                }
                return total;
            }
            catch { return 0; }
        }

        // ---------- House capacity ----------
        [HarmonyPatch(typeof(EffectsService), "GetHouseCapacity", new Type[] { typeof(House) })]
        [HarmonyPostfix]
        private static void GetHouseCapacity_House_Postfix(ref int __result)
        {
            // Applies to both overloads, so capacity shown and capacity used agree.
            __result *= FCConfig.HouseCapacityMultiplier.Value;
        }

        [HarmonyPatch(typeof(EffectsService), "GetHouseCapacity", new Type[] { typeof(HouseModel) })]
        [HarmonyPostfix]
        private static void GetHouseCapacity_HouseModel_Postfix(ref int __result)
        {
            __result *= FCConfig.HouseCapacityMultiplier.Value;
        }

        // ---------- Low-tier camps ----------
        [HarmonyPatch(typeof(Eremite.Services.MetaPerksService), "GetBasePreparationPoints")]
        [HarmonyPrefix]
        private static void RemoveLowTierCampsFromMetaContent()
        {
            try
            {
                var content = Eremite.MB.MetaStateService.Content;
                if (content == null || content.buildings == null) return;
                int removed = 0;
                foreach (var lc in LowTierCampNames)
                {
                    if (content.essentialBuildings != null)
                    {
                        // Removes every copy, not only the first, so duplicates in old saves are
                        // cleared too.
                        while (content.essentialBuildings.Contains(lc)) { content.essentialBuildings.Remove(lc); removed++; }
                    }
                }
                if (removed > 0 || !_metaCampsCleaned)
                    _metaCampsCleaned = true;
            }
            catch (Exception) { }
        }

        [HarmonyPatch(typeof(Eremite.Services.ConstructionService), "ShouldShowInShop")]
        [HarmonyPrefix]
        private static bool HideLowTierCampsFromShop(BuildingModel __0, ref bool __result)
        {
            try
            {
                if (__0 != null && IsLowTierCamp(__0.Name))
                {
                    __result = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        private static bool IsLowTierCamp(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var c in LowTierCampNames)
                if (name == c) return true;
            return false;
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

        // ---------- Trade routes ----------
        [HarmonyPatch(typeof(EffectsService), "GetTradeRoutesAmount")]
        [HarmonyPostfix]
        private static void TradeRoutesLimitRaise(ref int __result)
        {
            int max = FCConfig.MaxTradeRoutes.Value;
            // Raises the limit to the configured value but never lowers a higher native value.
            if (__result < max) __result = max;
        }

        internal sealed class SpawnerGroupRequest : GroupRequest
        {
            private readonly SpawnerModel _model;

            public SpawnerGroupRequest(SpawnerModel model, IConstructionPlanner planner, Action onFinished)
                : base(planner, onFinished)
            {
                _model = model;
            }

            public override BuildingModel Model
            {
                get { return _model; }
            }

            public override void Spawn(List<Vector2Int> positions)
            {
                int placed = 0;
                if (positions != null)
                {
                    foreach (var pos in positions)
                    {
                        // At most 400 spawners per drag; extra positions are ignored.
                        if (placed >= DragPlacingMaxTilesPerDrag) break;
                        Spawner spawner = null;
                        try
                        {
                            // Tiles filled since the drag started are skipped, so no two spawners
                            // share a field.
                            if (!Eremite.GameMB.MapService.IsFieldEmpty(pos)) continue;
                            spawner = Instantiate<Spawner>(_model.prefab);
                            if (spawner == null) continue;
                            // Each spawner gets a fresh unique id and the normal construction
                            // cost.
                            spawner.SetUp(_model, new SpawnerState(_model, Eremite.GameMB.StateService.GetUniqueId(), 0,
                                Eremite.GameMB.ConstructionService.GetConstructionCostFor(_model)));
                            spawner.SetPosition(pos.ToWorld());
                            spawner.ManualPlacingFinished();
                            placed++;
                        }
                        catch (Exception)
                        {
                            // A spawner that fails midway is destroyed so no half-set-up object
                            // stays on the map.
                            try
                            {
                                if (spawner != null && spawner.gameObject != null)
                                    UnityEngine.Object.Destroy(spawner.gameObject);
                            }
                            catch { }
                        }
                    }
                }
                // The placement sound plays once per drag and only if something was placed.
                if (placed > 0)
                {
                    try
                    {
                        Serviceable.SoundsManager.PlaySoundEffect(Serviceable.Sounds.BuildingPlaced);
                    }
                    catch { }
                }
            }
        }
    }
}
