/*
 * Sets up a running game through Harmony patches and helpers. At game start, the main warehouse is
 * topped up and a fixed list of cornerstone effects is applied, followed by the two custom ones,
 * each only if the save doesn't already have it. A Town Hall institution is registered through
 * ATS_API's builder and takes its look from a temple institution. On every building manager tick,
 * the Town Hall is pushed into the unlocked-building pool until that succeeds. Meta reward lists
 * are scaled by config multipliers, and several prefixes stop game methods from failing on empty
 * perk names, empty actor task stacks and missing villager fields. The Town Hall steps share
 * static fields: registration must set _fcTownHallName before the pool injection can succeed, and
 * the retry stops once _fcTownHallPoolDone is set.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ATS_API.Buildings;
using ATS_API.Effects;
using ATS_API.Helpers;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters;
using Eremite.Characters.Villagers;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Services;
using Eremite.View.HUD;
using Eremite.View.HUD.Construction;
using UnityEngine;
using System.Collections.Generic;
using Eremite.View.Menu.Pick;
using System.Collections;
using System.Linq;
using TMPro;
using Eremite.Buildings.UI.Rainpunk;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        ///////////////////////////////////////////////////////////////////
        ///                    Custom Mod CODE                        ///
        /////////////////////////////////////////////////////////////////

        #region FC_StartingCornerstones

        private static readonly string[] FC_StartingCornerstoneNames = new string[]
        {
            "Hauling Cart in All Warehouses",
            "2 Hauling Carts in Main Warehouse",
            "Accidental Barrels",
            "Amber for Wood",
            "Woodcutting speed for water",
            "Lumber Speed +50",
            "[Altar] Villager for glade",
        };

        // At game start: top up the warehouse, apply the starting cornerstones
        // and the custom cornerstones, then refresh the active flags.
        [HarmonyPatch(typeof(GameController), "StartGame")]
        [HarmonyPostfix]
        private static void InjectStartingCornerstones()
        {
            // Any exception is logged here and not thrown out of the postfix. A failure partway
            // leaves the earlier steps in place.
            try
            {
                var settings = MainController.Instance.Settings;
                // Without settings or state nothing is changed, and that includes the warehouse
                // top-up.
                if (settings == null) return;
                var state = Serviceable.StateService;
                if (state == null) return;

                // The top-up only raises goods whose keys already exist in the main warehouse when
                // this runs.
                TopUpWarehouse();

                // Each name is looked up as an effect key in the settings. A lookup that throws or
                // returns null skips that name without a log line.
                foreach (var name in FC_StartingCornerstoneNames)
                {
                    EffectModel effect = null;
                    try { effect = settings.GetEffect(name); } catch { }
                    if (effect == null) continue;
                    // Reloading a save that already holds the cornerstone, as a perk or as a
                    // pending or active hooked effect, does not apply it a second time.
                    if (FC_IsAlreadyApplied(effect.name)) continue;
                    try
                    {
                        // The effect is applied with no context, no target and value 0. If one
                        // effect throws, the error is logged and the loop goes on to the next
                        // name.
                        effect.Apply(EffectContextType.None, null, 0);
                    }
                    catch (Exception e)
                    {
                        Instance.Logger.LogError("FC ERR apply cornerstone '" + effect.name + "': " + e.Message);
                    }
                }

                // The custom cornerstones come after the list, and the flag refresh comes last.
                // That way the flags also see effects these calls just queued.
                FC_InjectCustomCornerstones();
                SyncCustomCornerstoneFlags();
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR InjectStartingCornerstones: " + e.Message); }
        }

        // Raise every good in the main warehouse to the configured amount.
        private static void TopUpWarehouse()
        {
            try
            {
                // Outside an active game the warehouse is left alone.
                if (!GameController.IsGameActive) return;
                var storage = Serviceable.StorageService;
                if (storage == null) return;
                var main = storage.Main;
                if (main == null) return;
                var goods = main.Goods;
                if (goods == null) return;

                // The keys are copied into a list first, so the loop doesn't enumerate the goods
                // dictionary while Add changes it.
                var keys = new List<string>(goods.goods.Keys);
                int target = FCConfig.WarehouseTopUpTarget.Value;
                foreach (var key in keys)
                {
                    int amount = goods.GetAmount(key);
                    // Only the shortfall is added. With a target of 50, a good held at 32 gets 18
                    // more, and a good held at 70 stays at 70.
                    if (amount < target)
                        goods.Add(key, target - amount);
                }
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR TopUpWarehouse: " + e.Message); }
        }

        #endregion

        #region FC_TownHall

        // -------------- Town Hall registration --------------

        internal static void CreateTownHall()
        {
            // Creation runs at most until it succeeds or the builder constructor fails. Errors in
            // the later sections are only logged and don't set the failed flag.
            if (_fcTownHallRegistered || _fcTownHallFailed) return;

            InstitutionBuildingBuilder builder;
            try
            {
                // The icon path comes from FC_IconPath, which gives the file beside the plugin or
                // else the bare file name.
                builder = new InstitutionBuildingBuilder("WelroDex", FC_TownHallBuilderName, FC_IconPath("fc_town_hall.png"));
            }
            catch (Exception e)
            {
                // A constructor failure marks creation as failed, so later content loads don't try
                // again.
                _fcTownHallFailed = true;
                Instance.Logger.LogError("FC ERR CreateTownHall(ctor): " + e);
                return;
            }

            // The model has no recipes / workplaces of its own; avoid null collections.
            try
            {
                // Each collection is replaced with an empty one only when it is null, so values
                // the builder already set are kept.
                var model = builder.BuildingModel;
                if (model != null)
                {
                    if (model.recipes == null) model.recipes = new InstitutionRecipeModel[0];
                    if (model.workplaces == null) model.workplaces = new WorkplaceModel[0];
                    if (model.activeEffects == null) model.activeEffects = new InstitutionEffectModel[0];
                    if (model.needsCache == null) model.needsCache = new HashSet<NeedModel>();
                    if (model.goodsCache == null) model.goodsCache = new HashSet<GoodModel>();
                }
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR CreateTownHall(collections): " + e.Message); }

            // Look: borrow the prefab and icon of the template institution.
            try
            {
                // Without a template, the builder keeps its default model and icon, and only the
                // institution names are logged.
                var template = FC_FindLookTemplate();
                if (template != null)
                {
                    // The custom model is set only when the template has a prefab with a game
                    // object. The icon is copied on its own, so either one can be missing.
                    if (template.prefab != null && template.prefab.gameObject != null)
                        builder.SetCustomModel(template.prefab.gameObject);
                    var model = builder.BuildingModel;
                    if (model != null && template.icon != null)
                        model.icon = template.icon;
                }
                else
                {
                    FC_LogBuildingNames();
                }
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR CreateTownHall(look): " + e); }

            // If a text or cost setter throws, the rest of this block is skipped, but registration
            // below still runs.
            try
            {
                builder.SetDisplayName("Town Hall", SystemLanguage.English);
                builder.SetDisplayName("城镇大厅", SystemLanguage.ChineseSimplified);
                string descEn = "Pay 2 Amber to recruit one villager of any race.";
                string descZh = "花费 2 琥珀，招募一名任意种族的居民。";
                builder.SetDescription(descEn, SystemLanguage.English);
                builder.SetDescription(descZh, SystemLanguage.ChineseSimplified);
                builder.SetLabel("Town Hall", SystemLanguage.English);
                builder.SetLabel("城镇大厅", SystemLanguage.ChineseSimplified);
                builder.SetCategory(BuildingCategoriesTypes.Altar);
                builder.SetFootPrint(3, 3, FieldType.Grass);
                builder.SetOrder(0);
                // The construction cost is 15 of FC_TownHallCostGood, which is a separate value
                // from the Amber price charged per recruit.
                builder.SetRequiredGoods(new NameToAmount[] { (15, FC_TownHallCostGood) });
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR CreateTownHall(texts): " + e.Message); }

            // Registration is marked even if the look or text sections logged errors. The name
            // taken here may later be replaced by FC_ResolveTownHallName.
            _fcTownHallBuilder = builder;
            _fcTownHallName = builder.BuildingModel != null ? builder.BuildingModel.name : null;
            _fcTownHallRegistered = true;
            Instance.Logger.LogInfo("FC TOWNHALL registered: " + _fcTownHallName);
        }

        /// <summary>
        /// Find the institution used as the Town Hall's look template (Holy Temple).
        /// </summary>
        private static InstitutionModel FC_FindLookTemplate()
        {
            // Returns the first institution in Settings.Buildings order that matches. A match is a
            // space-free, lowercased name containing "holytemple" or FC_LookTemplateName in the
            // same form, or a display name containing one of the listed temple words.
            try
            {
                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (settings == null || settings.Buildings == null) return null;
                foreach (var b in settings.Buildings)
                {
                    var inst = b as InstitutionModel;
                    if (inst == null) continue;
                    // Spaces are removed and the name is lowercased, so "Holy Temple" becomes
                    // "holytemple".
                    string key = (inst.name ?? "").Replace(" ", "").ToLowerInvariant();
                    string dn = "";
                    // If reading the display text throws, the name check above still decides.
                    try { dn = inst.displayName != null ? inst.displayName.Text : ""; } catch { }
                    dn = (dn ?? "").ToLowerInvariant();
                    if (key.Contains("holytemple")
                        || key.Contains(FC_LookTemplateName.Replace(" ", "").ToLowerInvariant())
                        || dn.Contains("holy temple") || dn.Contains("圣殿") || dn.Contains("神庙"))
                        return inst;
                }
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR FC_FindLookTemplate: " + e.Message); }
            // Also reached when the settings are missing or the lookup throws, after the error is
            // logged.
            return null;
        }

        /// <summary>
        /// Writes one log line that lists every institution name in brackets, to help pick a
        /// template. Any error is swallowed because the output is only diagnostic.
        /// </summary>
        private static void FC_LogBuildingNames()
        {
            try
            {
                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (settings == null || settings.Buildings == null) return;
                var sb = new System.Text.StringBuilder();
                sb.Append("FC BUILDINGS (institutions): ");
                foreach (var o in settings.Buildings)
                    if (o is InstitutionModel) sb.Append('[').Append(o.name).Append("] ");
                Instance.Logger.LogInfo(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Add the Town Hall name to the unlocked building pool of the content state,
        /// otherwise the construction menu never lists it.
        /// </summary>
        internal static void InjectTownHallIntoPool(GameContentService svc)
        {
            try
            {
                if (string.IsNullOrEmpty(_fcTownHallName)) return; // registration not done yet
                if (svc == null) return;
                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (settings == null) return;
                // The name is added to the pool only after the settings catalogue can resolve it.
                if (settings.GetBuilding(_fcTownHallName) == null) return; // not in the settings catalogue yet
                var content = svc.State;
                if (content == null || content.buildings == null) return;
                // If the name is already in the pool, that counts as done, so the tick retry stops
                // without adding a second copy.
                if (content.buildings.Contains(_fcTownHallName)) { _fcTownHallPoolDone = true; return; }
                content.buildings.Add(_fcTownHallName);
                svc.CacheProperties();   // refresh cached content
                // The done flag is set only after CacheProperties returns. If it throws, the retry
                // stays active.
                _fcTownHallPoolDone = true;
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR InjectTownHallIntoPool: " + e.Message); }
        }

        /// <summary>
        /// After each ATS_API building manager tick: apply the look and retry the pool injection.
        /// </summary>
        [HarmonyPatch(typeof(ATS_API.Buildings.BuildingManager), nameof(ATS_API.Buildings.BuildingManager.Tick))]
        [HarmonyPostfix]
        private static void AfterBuildingManagerTick()
        {
            // Both calls run on every tick. The pool retry returns at once after
            // _fcTownHallPoolDone is set.
            ApplyTownHallLookOnce();
            RetryTownHallPoolInjection();
        }

        // 再试一次池注入
        /// <summary>
        /// Retry the pool injection until it succeeds.
        /// </summary>
        private static void RetryTownHallPoolInjection()
        {
            try
            {
                // The retry needs a finished registration and the content service that the
                // content-loading postfix captured.
                if (!_fcTownHallRegistered || _fcTownHallPoolDone) return;
                if (_fcContentSvc == null) return;
                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (settings == null) return;
                // The name is resolved first because the name from the builder may not be the key
                // the settings hold.
                FC_ResolveTownHallName();
                if (string.IsNullOrEmpty(_fcTownHallName) || settings.GetBuilding(_fcTownHallName) == null) return;
                InjectTownHallIntoPool(_fcContentSvc);
            }
            catch { }
        }

        // 消耗琥珀 + 生成该种族村民
        /// <summary>
        /// Pay the Amber price and spawn one villager of the given race.
        /// Returns a status text for the popup.
        /// </summary>
        internal static string FC_RecruitVillager(RaceModel race)
        {
            // Every outcome is a status text for the popup, and only a successful recruit starts
            // with "+1".
            if (race == null) return "无效的种族 / invalid race";
            try
            {
                // Any other storage implementation fails the cast and gives the
                // warehouse-unavailable message.
                var storage = Serviceable.StorageService as StorageService;
                if (storage == null || storage.Main == null) return "仓库不可用 / warehouse unavailable";
                var goods = storage.Main.Goods;
                // Checked before removing so the stock never goes below zero.
                // One recruit costs 2 Amber, checked before removal. For example, 5 Amber leaves 3
                // after a successful recruit.
                if (!goods.Contains(FC_TownHallCurrency, FC_TownHallPrice)) return "琥珀不足 / not enough Amber";
                // The price is taken before spawning. Each failure path below adds exactly that
                // amount back, so a failed recruit leaves the Amber stock unchanged.
                goods.Remove(FC_TownHallCurrency, FC_TownHallPrice);

                var villagers = Serviceable.VillagersService;
                if (villagers == null)
                {
                    goods.Add(FC_TownHallCurrency, FC_TownHallPrice);
                    return "居民服务不可用 / villager service unavailable";
                }
                // A null villager from SpawnNewVillager counts as a failed recruit and triggers
                // the refund.
                if (villagers.SpawnNewVillager(race) == null)
                {
                    goods.Add(FC_TownHallCurrency, FC_TownHallPrice);
                    return "招募失败 / recruit failed";
                }

                string dn = null;
                // The display name is preferred. If reading it throws, dn stays null and the model
                // name is used.
                try { dn = race.displayName != null ? race.displayName.Text : race.name; } catch { }
                return "+1 " + (dn ?? race.name);
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC ERR FC_RecruitVillager: " + e);
                return "错误 / error";
            }
        }

        // 自动探测真实构造名
        /// <summary>
        /// Make sure _fcTownHallName is the key under which the settings hold the Town Hall;
        /// otherwise look it up by display name.
        /// </summary>
        internal static void FC_ResolveTownHallName()
        {
            try
            {
                var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
                if (settings == null || settings.Buildings == null) return;
                // A name that still resolves is kept. Otherwise the first matching building in
                // Settings.Buildings order becomes the name.
                // Case 1: the registered name is already known to the settings
                if (!string.IsNullOrEmpty(_fcTownHallName) && settings.GetBuilding(_fcTownHallName) != null) { return; }
                // Case 2: scan settings.Buildings for the Town Hall
                foreach (var bd in settings.Buildings)
                {
                    if (!FC_IsTownHall(bd)) continue;
                    // The Name property is preferred, with the object name as fallback. A building
                    // with neither is skipped and the scan goes on.
                    string key = bd.Name ?? bd.name;
                    if (string.IsNullOrEmpty(key)) continue;
                    _fcTownHallName = key;
                    return;
                }
            }
            catch (Exception e) { Instance.Logger.LogError("FC ERR FC_ResolveTownHallName: " + e.Message); }
        }

        // -------------- end Town Hall --------------

        #endregion (end FC_TownHall)

        #region FC_TweakAndFixes

        // Meta rewards: multiply earned meta currencies
        // Daily rewards
        [HarmonyPatch(typeof(DailyService), nameof(DailyService.GetRewardsFor))]
        [HarmonyPostfix]
        private static void PatchDailyRewards(ref List<MetaCurrency> __result)
        {
            // Each entry is replaced by the result of MetaCurrency's multiplication with the
            // config factor, in place in the returned list. An exception partway leaves the
            // earlier entries scaled.
            try
            {
                if (__result == null) return;
                float mult = FCConfig.DailyRewardMultiplier.Value;
                for (int i = 0; i < __result.Count; i++)
                    __result[i] = __result[i] * mult;
            }
            catch { }
        }

        // Regular (settlement) rewards
        [HarmonyPatch(typeof(MetaEconomyService), nameof(MetaEconomyService.GetCurrenciesFor))]
        [HarmonyPostfix]
        private static void PatchRegularRewards(ref List<MetaCurrency> __result)
        {
            // Uses the same scheme as the daily rewards, with RegularRewardMultiplier.
            try
            {
                if (__result == null) return;
                float mult = FCConfig.RegularRewardMultiplier.Value;
                for (int i = 0; i < __result.Count; i++)
                    __result[i] = __result[i] * mult;
            }
            catch { }
        }

        // ---------- Drop perks with empty name ----------
        // PerksService.Sort fails on a perk state whose name is empty;
        // such entries are removed from SortedPerks first.
        [HarmonyPatch(typeof(PerksService), nameof(PerksService.Sort))]
        [HarmonyPrefix]
        private static void CleanBrokenPerks(PerksService __instance)
        {
            // The private backing field of SortedPerks is read by reflection. If it can't be found
            // or isn't an IList, Sort runs on the list unchanged.
            try
            {
                var f = __instance.GetType().GetField("<SortedPerks>k__BackingField",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f == null) return;
                var list = f.GetValue(__instance) as System.Collections.IList;
                if (list == null) return;

                // Removals are collected first and applied after the loop, because removing from
                // the list inside its foreach would break the enumeration.
                var toRemove = new System.Collections.Generic.List<object>();
                foreach (var state in list)
                {
                    // A state with neither a "name" nor a "perkName" field gets a null name, so it
                    // is removed as well.
                    var nf = state.GetType().GetField("name")
                          ?? state.GetType().GetField("perkName");
                    var nm = nf != null ? nf.GetValue(state) as string : null;
                    if (string.IsNullOrEmpty(nm))
                        toRemove.Add(state);
                }
                foreach (var r in toRemove)
                {
                    // Each removed entry writes its own log line.
                    list.Remove(r);
                    Instance.Logger.LogInfo("FC: removed broken empty-name PerkState from SortedPerks");
                }
            }
            catch (Exception e)
            {
                Instance.Logger.LogError("FC CLEAN perks: " + e.Message);
            }
        }

        #endregion FC_TweakAndFixes

        #region FC_ATS_API_Fixes

        // ---------- Robot (automaton) production ----------

        // 1) ProductionCalculator.GetProductionMultiplier
        [HarmonyPatch(typeof(Eremite.Buildings.ProductionCalculator), nameof(Eremite.Buildings.ProductionCalculator.GetProductionMultiplier))]
        [HarmonyPostfix]
        private static void Robot_ProductionMultiplier(
            Eremite.Buildings.Building __0, Eremite.Buildings.RecipeModel __1,
            Eremite.Characters.Actor __2, float __3, ref int __result)
        {
            try
            {
                // __2 is the actor argument, taken by position. Only automatons get the integer
                // multiplier, so a result of 2 with a multiplier of 3 becomes 6.
                if (__2 is Eremite.Characters.Automatons.Automaton)
                    __result = __result * FCConfig.RobotProductionMultiplier.Value;
            }
            catch { }
        }

        // 2) EffectsService.GetProductionRate
        [HarmonyPatch(typeof(EffectsService), nameof(EffectsService.GetProductionRate))]
        [HarmonyPostfix]
        private static void Robot_ProductionRate(
            Eremite.Buildings.Building __0,
            Eremite.Characters.Actor __1,
            Eremite.Buildings.RecipeModel __2,
            ref float __result)
        {
            try
            {
                // The float rate is scaled only when the actor argument is an automaton. Villagers
                // keep the game's rate.
                if (__1 is Eremite.Characters.Automatons.Automaton)
                    __result = __result * FCConfig.RobotProductionRateMultiplier.Value;
            }
            catch { }
        }

        // An empty brain task stack makes the GetCurrent* queries fail.
        // Prefixes return an empty result when the stack is empty.

        private static bool ActorBrain_StackEmpty(Eremite.Characters.ActorBrain brain)
        {
            // The stack FieldInfo is cached in _brainStackField after the first lookup. If the
            // field is missing or reading it throws, the result is false and the original method
            // runs. A stack of another type casts to null and counts as empty.
            try
            {
                if (_brainStackField == null)
                    _brainStackField = AccessTools.Field(typeof(Eremite.Characters.ActorBrain), "stack");
                if (_brainStackField == null) return false;
                var st = _brainStackField.GetValue(brain) as System.Collections.Generic.Stack<Eremite.Characters.ActorTask>;
                return st == null || st.Count == 0;
            }
            catch { return false; }
        }

        // GetCurrentIcon -> null
        [HarmonyPatch(typeof(Eremite.Characters.ActorBrain), nameof(Eremite.Characters.ActorBrain.GetCurrentIcon))]
        [HarmonyPrefix]
        private static bool ActorBrain_GetCurrentIcon_Prefix(Eremite.Characters.ActorBrain __instance, ref UnityEngine.Sprite __result)
        {
            // An empty stack skips the original and returns no icon.
            if (ActorBrain_StackEmpty(__instance)) { __result = null; return false; }
            return true;
        }
        // GetCurrentDescription -> empty string
        [HarmonyPatch(typeof(Eremite.Characters.ActorBrain), nameof(Eremite.Characters.ActorBrain.GetCurrentDescription))]
        [HarmonyPrefix]
        private static bool ActorBrain_GetCurrentDescription_Prefix(Eremite.Characters.ActorBrain __instance, ref string __result)
        {
            // An empty stack skips the original and returns an empty description.
            if (ActorBrain_StackEmpty(__instance)) { __result = ""; return false; }
            return true;
        }
        // GetCurrentProgress -> 0
        [HarmonyPatch(typeof(Eremite.Characters.ActorBrain), nameof(Eremite.Characters.ActorBrain.GetCurrentProgress))]
        [HarmonyPrefix]
        private static bool ActorBrain_GetCurrentProgress_Prefix(Eremite.Characters.ActorBrain __instance, ref float __result)
        {
            // An empty stack skips the original and reports no progress.
            if (ActorBrain_StackEmpty(__instance)) { __result = 0f; return false; }
            return true;
        }
        // GetCurrentGood -> Good.None
        [HarmonyPatch(typeof(Eremite.Characters.ActorBrain), nameof(Eremite.Characters.ActorBrain.GetCurrentGood))]
        [HarmonyPrefix]
        private static bool ActorBrain_GetCurrentGood_Prefix(Eremite.Characters.ActorBrain __instance, ref Eremite.Model.Good __result)
        {
            // An empty stack skips the original and reports Good.None.
            if (ActorBrain_StackEmpty(__instance)) { __result = Eremite.Model.Good.None; return false; }
            return true;
        }
        // After ActorTasksList.OnStart: unless another task is already on top of the
        // brain stack, push a no-op IdleWait so the brain has a task to execute.
        [HarmonyPatch(typeof(Eremite.Characters.Behaviours.ActorTasksList), "OnStart")]
        [HarmonyPostfix]
        private static void ActorTasksList_OnStart_Postfix(Eremite.Characters.Behaviours.ActorTasksList __instance)
        {
            try
            {
                // The brain and actor are read from ActorTask base-class fields of this task list.
                // If either is null, nothing is pushed.
                var brain = AccessTools.Field(typeof(Eremite.Characters.ActorTask), "brain")?.GetValue(__instance) as Eremite.Characters.ActorBrain;
                var actor = AccessTools.Field(typeof(Eremite.Characters.ActorTask), "actor")?.GetValue(__instance) as Eremite.Characters.Actor;
                if (brain == null || actor == null) return;

                var stackField = AccessTools.Field(typeof(Eremite.Characters.ActorBrain), "stack");
                if (stackField == null) return;
                // A null stack passes the check below and still gets the idle task.
                var st = stackField.GetValue(brain) as System.Collections.Generic.Stack<Eremite.Characters.ActorTask>;
                // A different task on top means the brain is busy; the idle task is pushed only
                // when the stack is empty or this list is on top.
                // An idle wait is pushed only when the stack is empty or this task list is on top.
                // This way the brain never ends up with an empty stack after it starts.
                if (st != null && st.Count > 0 && !object.ReferenceEquals(st.Peek(), __instance)) return;

                var idle = new Eremite.Characters.Behaviours.IdleWait();
                // The idle task is set up with the same actor and brain as this task list before
                // it is pushed.
                idle.SetUp(actor, brain, new Eremite.Characters.ActorTaskState(Eremite.Characters.ActorTaskType.Weak));
                brain.PushTask(idle);
            }
            catch { }
        }

        // FulfillNeeds.CanStart throws when its villager field is null;
        // report "cannot start" instead.
        [HarmonyPatch(typeof(Eremite.Characters.Behaviours.FulfillNeeds), nameof(Eremite.Characters.Behaviours.FulfillNeeds.CanStart))]
        [HarmonyPrefix]
        private static bool FulfillNeeds_CanStart_Prefix(Eremite.Characters.Behaviours.FulfillNeeds __instance, ref bool __result)
        {
            // A null villager field makes the task report it cannot start instead of throwing.
            // Without a villager, CanStart returns false and the original is never reached.
            if (AccessTools.Field(typeof(Eremite.Characters.Behaviours.FulfillNeeds), "villager")?.GetValue(__instance) == null)
            { __result = false; return false; }
            // With a villager present, the game's own CanStart decides.
            return true;
        }

        // Instant tasks show no icon and no description.
        [HarmonyPatch(typeof(Eremite.Characters.Behaviours.BaseInstantTask), nameof(Eremite.Characters.Behaviours.BaseInstantTask.GetIcon))]
        [HarmonyPrefix]
        private static bool BaseInstantTask_GetIcon_Prefix(ref UnityEngine.Sprite __result)
        { __result = null; return false; }
        /// <summary>
        /// Both instant-task prefixes skip the original for every instance, not only for empty
        /// stacks.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.Characters.Behaviours.BaseInstantTask), nameof(Eremite.Characters.Behaviours.BaseInstantTask.GetDescription))]
        [HarmonyPrefix]
        private static bool BaseInstantTask_GetDescription_Prefix(ref string __result)
        { __result = ""; return false; }

        #endregion

    }
}
