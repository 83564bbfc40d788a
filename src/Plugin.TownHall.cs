using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Eremite;
using Eremite.Services;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Eremite.Model.State;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Buildings;
using Eremite.View.HUD;
using System.Diagnostics;
using Eremite.Buildings.UI;
using Eremite.Characters.Villagers;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ===== Town Hall（城镇大厅建筑 + 琥珀招募）=====

        // 换 icon+prefab；模板未就绪就返回，留待下次再试
        /// <summary>
        /// Copy the template's prefab and icon onto the registered Town Hall model once.
        /// </summary>
        private static void ApplyTownHallLookOnce()
        {
            // Runs on every call until the look has been applied once; it does nothing before the
            // town hall is registered.
            if (!_fcTownHallRegistered || _fcLookApplied) return;
            try
            {
                var ss = MainController.Instance != null
                    ? MainController.Instance.Settings : null;
                if (ss == null || string.IsNullOrEmpty(_fcTownHallName)) return;
                Eremite.Buildings.InstitutionModel me = ss.GetBuilding(_fcTownHallName)
                    as Eremite.Buildings.InstitutionModel;
                if (me == null) return;

                var tpl = FC_FindLookTemplate();
                // A null template leaves the applied flag false, so a later call tries again.
                if (tpl == null) return;  // 模板还没就绪 → 下次重试
                // A template without a prefab has nothing to copy and never will, so this counts
                // as done and stops further retries.
                // With no template prefab the look is marked done and the default model stays.
                if (tpl.prefab == null)
                {
                    // 模板没有 prefab → 无外观可换，直接标记完成
                    // nothing to copy; do not retry
                    _fcLookApplied = true;
                    return;
                }

                // The icon is copied only when the template has one; otherwise the building keeps
                // its own icon. The prefab is always replaced.
                if (tpl.icon != null)
                    me.icon = tpl.icon;  // icon：UI 面板外观
                // prefab = 3D 世界里摆出来的模型
                me.prefab = tpl.prefab;

                // The flag is set only after both assignments, so an exception above leaves it
                // false and the next call retries.
                _fcLookApplied = true;

                try
                {
                    if (me.requiredGoods != null)
                    {
                        int k = me.requiredGoods.Length;
                        if (me.requiredGoods != null)
                        {
                            foreach (var gr in me.requiredGoods)
                            {
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR ApplyTownHallLookOnce: " + e);
            }
        }

        // -------------- Town Hall recruit flow --------------

        // Opening the Town Hall's panel shows the recruit popup; other panels feed the diagnostic dump.
        [HarmonyPatch(typeof(Eremite.Buildings.UI.BuildingPanel), nameof(Eremite
            .Buildings.UI.BuildingPanel.SetUpBuilding))]

        [HarmonyPostfix]
        private static void AfterSetUpBuilding(
            Eremite.Buildings.UI.BuildingPanel __instance,
            Eremite.Buildings.Building __0)
        {
            try
            {
                var w = __0;
                if (w == null)
                {
                    return;
                }
                // Other buildings' panels are passed on with a null-safe transform. Only the town
                // hall opens the custom UI, and it does so after the native panel has been set up.
                if (!FC_IsTownHall(w.UpgradableModel))
                {
                    // Any other building's panel only feeds the one-time diagnostic dump.
                    DumpNativePanelOnce(__instance != null
                        ? __instance.transform : null);
                    return;
                }

                TownHallUI.Show();
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR AfterSetUpBuilding: " + e.Message);
            }
        }


        // 读琥珀数量
        /// <summary>
        /// Current Amber stock in the city main stockpile (shown on the picker).
        /// </summary>
        internal static int FC_AmberAmount()
        {
            try
            {
                // When storage is missing or throws, this returns 0 so callers see no Amber
                // instead of an error.
                var ss = Serviceable.StorageService as StorageService;
                if (ss == null || ss.Main == null)
                {
                    return 0;
                }
                return ss
                    .Main.Goods.GetAmount(FC_TownHallCurrency);
            }
            catch
            {
                return 0;
            }
        }

        // 本局可用的种族（isActive，按 order 排序）
        /// <summary>
        /// Active races ordered by their order value.
        /// </summary>
        internal static List<Eremite.Model.RaceModel> FC_PlayableRaces()
        {
            var list = new List<Eremite.Model.RaceModel>();
            try
            {
                var ss = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (ss == null || ss.Races == null) return list;
                foreach (var rm in ss.Races)
                {
                    if (rm == null) continue;
                    if (!rm.isActive) continue;
                    list.Add(rm);
                }
                // The races are sorted by ascending order. List.Sort is not stable, so races with
                // equal order may appear in either sequence.
                list.Sort((a, b) => a.order.CompareTo(b.order));
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR FC_PlayableRaces: " + e.Message); }
            return list;
        }

        // 判定：某建筑模型是不是我们的城镇大厅
        /// <summary>
        /// The Town Hall is recognised by its registered name or by its display name.
        /// </summary>
        internal static bool FC_IsTownHall(Eremite.Buildings.BuildingModel b)
        {
            if (b == null) return false;
            try
            {
                string nm = b.Name ?? b.name;         // SO.Name
                // An exact ordinal match on the resolved name is checked first.
                if (!string.IsNullOrEmpty(_fcTownHallName) &&
                    string.Equals(nm, _fcTownHallName, StringComparison.Ordinal)) return true;
                // 兜底：displayName 含 Town Hall/城镇大厅
                // Display name match lets the check still work if the registered key changed;
                // any building named "Town Hall" also matches.
                {
                    string dn = null;
                    try { dn = b.displayName != null ? b.displayName.Text : null; } catch { }
                    // This fallback accepts any building whose display text contains either
                    // phrase, in English or Chinese, so other buildings with such names also count
                    // as the town hall.
                    if (!string.IsNullOrEmpty(dn) &&
                        (dn.Contains("Town Hall") || dn.Contains("城镇大厅"))) return true;
                }
            }
            catch { }
            return false;
        }

        // 左侧建造栏（ConstructionService.ShouldShowInShop）
        /// <summary>
        /// Always show the Town Hall in the shop.
        /// </summary>
        [HarmonyPatch(typeof(ConstructionService), nameof(ConstructionService.ShouldShowInShop))]

        [HarmonyPostfix]
        private static void ShowTownHallInShop(BuildingModel __0, ref bool __result)
        {
            try
            {
                // This only turns a hidden result into a shown one; it never hides a building the
                // game chose to show.
                // Only turns hidden into shown; other filters still run first.
                if (__result) return;
                if (FC_IsTownHall(__0)) __result = true;
            }
            catch { }
        }

        // ---------- Trade routes ----------
        // 贸易路线上限提升到配置值
        [HarmonyPatch(typeof(EffectsService), "GetTradeRoutesAmount")]

        [HarmonyPostfix]
        private static void TradeRoutesLimitRaise(ref int __result)
        {
            int lim = FCConfig.MaxTradeRoutes.Value;
            // The limit is only raised, never lowered. With a config value of 5, a game value of 3
            // becomes 5, while 7 stays 7.
            // Raises the limit to the configured value but never lowers a higher native value.
            if (__result < lim) __result = lim;
        }

        private void Awake()
        {
            // Instance is set first because the static helpers and patches log through it.
            Instance = this;
            // Config is loaded before patching so patched methods such as TradeRoutesLimitRaise
            // can read FCConfig values.
            FCConfig.Init(Config);
            CreateCustomCornerstones();
            CreateTownHall();
            // Patches every Harmony-attributed method in Plugin, across all partial files; the
            // cornerstones and Town Hall are registered first so the patches can rely on their
            // names.
            harmony = Harmony.CreateAndPatchAll(typeof(Plugin), null);
            // This receives the same Harmony instance that applied this class's patches.
            // Runs after the plugin's own patches are applied, sharing the same Harmony instance.
            ApiSaveCompat.Install(harmony);
            Instance.Logger.LogInfo("Plugin WelroDex is loaded!");
        }

        /// <summary>
        /// Calls to this method, and the evaluation of their arguments, are removed unless DEBUG is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void LogDebug(string msg)
        {
            // Compiled out of Release builds by the Conditional attribute, so the arguments are
            // not even evaluated there.
            Instance.Logger.LogInfo(msg);
        }

        private static readonly List<FC_CopyTemplate> FC_CopyTemplates = new List<FC_CopyTemplate>();

        private static readonly Dictionary<int, List<int>> FC_RobotSlots = new Dictionary<int, List<int>>();

        private static readonly Dictionary<int, FC_CopyTemplate> FC_PendingCopies = new Dictionary<int, FC_CopyTemplate>();

        private static readonly Dictionary<int, List<int[]>> FC_RobotRepairs = new Dictionary<int, List<int[]>>();

        private static readonly Dictionary<string, float> CoverageHearthBase = new Dictionary<string, float>();

        private static readonly Dictionary<string, float> CoverageCampBase = new Dictionary<string, float>();

        private static int _hearthProductionLogBudget = 24;

        private static readonly Dictionary<string, float> FC_LogThrottleTimes = new Dictionary<string, float>();

        private class FC_IngredientSnap
        {
            public string good;
            public int priority;
            public bool allowed;
        }

        private class FC_RecipeSnap
        {
            public string model;
            public bool active;
            public int prio;
            public int limit;
            public bool isLimitLocal;
            public readonly List<List<FC_IngredientSnap>> sets = new List<List<FC_IngredientSnap>>();
        }

        private class FC_CopyTemplate
        {
            public string model;
            public float at;
            public bool hasRecipes;
            public bool hasUpgrades;
            public int level;
            public bool hasWorkers;
            public readonly List<FC_RecipeSnap> recipes = new List<FC_RecipeSnap>();
            public readonly List<List<bool>> upgrades = new List<List<bool>>();
            public readonly List<string> races = new List<string>();
            public readonly List<string> robotModels = new List<string>();
            public readonly List<string> looseRobots = new List<string>();
        }

        // 拖拽批量放置 Spawner（每次拖拽有格数上限）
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
                        // Only successful placements count toward the per-drag cap. Occupied or
                        // failed tiles do not use it up, and tiles past the cap are ignored.
                        // At most 400 spawners per drag; extra positions are ignored.
                        if (placed >= Plugin.DragPlacingMaxTilesPerDrag) break;
                        Spawner sp = null;
                        try
                        {
                            // Occupied tiles are skipped without placing anything.
                            // Tiles filled since the drag started are skipped, so no two spawners
                            // share a field.
                            if (!GameMB.MapService.IsFieldEmpty(pos)) continue;
                            sp = Instantiate<Spawner>(_model.prefab);
                            if (sp == null) continue;
                            // Each spawner gets a fresh unique id and the current construction
                            // cost.
                            sp.SetUp(_model, new SpawnerState(_model, GameMB.StateService.GetUniqueId(), 0,
                                GameMB.ConstructionService.GetConstructionCostFor(_model)));
                            sp.SetPosition(VectorExtensions.ToWorld(pos));
                            sp.ManualPlacingFinished();
                            placed++;
                        }
                        catch (Exception)
                        {
                            // A spawner that failed partway is destroyed so no half-set-up object
                            // stays in the scene, and the loop moves on to the next tile.
                            try
                            {
                                if (sp != null && sp.gameObject != null)
                                    UnityEngine.Object.Destroy(sp.gameObject);
                            }
                            catch { }
                        }
                    }
                }

                // The placement sound plays once per drag, and only if at least one spawner was
                // placed.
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
