/*
 * Registers Harmony patches and helpers on the plugin's partial class. It also builds a legendary
 * positive effect, with labels in English and Simplified Chinese, that can be offered as a
 * cornerstone. The super-copy flow has several steps: a prefix on the game's copy action captures
 * the source building, and a postfix on building creation takes that template back and applies
 * recipes and staffing. Robot spawns wait until the new building is registered, and upgrades wait
 * until construction finishes, at which point recorded robots are re-attached. Shared dictionaries
 * keyed by building Id carry state between these steps: FC_PendingCopies, FC_RobotSlots and
 * FC_RobotRepairs. The remaining patches scale reputation penalty speed, woodcutter speed and
 * output, and hearth and camp ranges, and replace one tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Eremite;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Controller.Generator;
using Eremite.Model;
using Eremite.Model.State;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Characters.Behaviours;
using Eremite.Characters.Villagers;
using Eremite.Services;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WelroDex;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Only configures and returns the builder; nothing here registers the effect.
    /// </summary>
    static ATS_API.Effects.HookedEffectBuilder CreateFerventWorship()
    {
        var b = new ATS_API.Effects.HookedEffectBuilder("WelroDex", FC_WorshipBuilderName, FC_IconPath("fc_blue_dragon.png"));
        b.SetPositive(true);
        b.SetRarity(EffectRarity.Legendary);
        b.SetObtainedAsCornerstone(100);
        b.SetAvailableInAllBiomesAndSeasons();
        // A draw limit of 1 lets the effect be drawn at most once.
        b.SetDrawLimit(1);
        // English labels - SystemLanguage.English = 10
        b.SetLabel("WelroDex", SystemLanguage.English);
        b.SetLabel("\u68ee\u6797\u9020\u7269\u4e3b", SystemLanguage.ChineseSimplified);  // 森林造物主
        // English display name + description - SystemLanguage.English = 10
        b.SetDisplayName("WelroDex's Fervent Worship", SystemLanguage.English);
        b.SetDescription("The settlers of this town worship the WelroDex with such fervor that they no longer wish to leave. Villagers never leave the settlement.", SystemLanguage.English);
        // Simplified Chinese display name + description - SystemLanguage.ChineseSimplified = 40
        b.SetDisplayName("\u68ee\u6797\u9020\u7269\u4e3b\u7684\u72c2\u70ed\u5d07\u62dc", SystemLanguage.ChineseSimplified);
        b.SetDescription("\u5b9a\u5c45\u70b9\u7684\u5c45\u6c11\u5bf9\u68ee\u6797\u9020\u7269\u4e3b\u72c2\u70ed\u5d07\u62dc\uff0c\u56e0\u6b64\u4e0d\u4f1a\u60f3\u8981\u79bb\u5f00\u3002", SystemLanguage.ChineseSimplified);
        return b;
    }

    // =============================================================
    // Super-copy: remember a building's full complex state when the
    // player presses copy, and re-apply it to the placed clone.
    // =============================================================

    static Villager FC_PickEmployedVillager(IVillagersService villagers, string race, ProductionBuilding copy)
    {
        // last resort only: take an employed villager of this race from their current job
        // to fill a vacant seat. idle villagers and default-profession villagers are skipped.
        try
        {
            // Races maps a race name to the list of villagers of that race.
            var all = villagers.Races;
            if (all == null || string.IsNullOrEmpty(race)) return null;
            if (!all.ContainsKey(race)) return null;
            var list = all[race];
            if (list == null) return null;
            // villagers with the default profession are never taken
            string defName = null;
            // A failure while reading settings leaves defName null, so no profession is treated as
            // the default and skipped.
            try { var st = MB.Settings; if (st != null && st.DefaultProfession != null) defName = st.DefaultProfession.Name; }
            catch { defName = null; }
            // The first employed villager in list order who does not already sit in the copy is taken.
            for (int i = 0; i < list.Count; i++)
            {
                Villager v = list[i];
                if (v == null) continue;
                string prof = v.Profession;
                if (string.IsNullOrEmpty(prof)) continue;            // idle - leave idle
                if (defName != null && prof == defName) continue;    // skip the default profession
                // Workers holds one villager id per seat, so a match means this villager already
                // works in the copy.
                if (Array.IndexOf(copy.Workers, v.Id) >= 0) continue; // already seated in the copy
                return v;
            }
        }
        catch (Exception)
        {
        }
        // Also reached when any step above throws, so callers only ever see a villager or null.
        return null;
    }

    // staff the fresh copy the same way it was staffed: the same races go back
    // into the same seats, robots are spawned once the copy is registered.
    static void FC_StaffCopy(Eremite.Buildings.Building copy, FC_CopyTemplate tpl)
    {
        // A building that is not a production building, or that has no seat array, is left
        // unstaffed.
        if (!(copy is ProductionBuilding pb) || pb.Workers == null) return;
        IVillagersService villagers = GameMB.VillagersService;
        int seated = 0, robotSpawned = 0;
        List<int[]> postRepair = new List<int[]>();          // [slot, robotId] to re-attach after staffing
        List<int> spawnSlots = new List<int>();            // seats for a deferred spawn on the registered building
        // Bounded by both counts: a template with 3 races copied into a building with 2 seats only
        // visits seats 0 and 1.
        for (int i = 0; i < tpl.races.Count && i < pb.Workers.Length; i++)
        {
            // Seats already filled, for example by the game's own assignment, are never
            // overwritten.
            if (!pb.IsWorkplaceFree(i)) continue;
            // robots first: a spawn that never lands must not steal the seat from a real worker
            if (FCConfig.SuperCopyRobots.Value && !string.IsNullOrEmpty(tpl.robotModels[i]))
            {
                spawnSlots.Add(i);                              // seat id only - the spawn waits for the registered building
                continue;
            }
            if (!FCConfig.SuperCopyWorkers.Value) continue;
            string race = tpl.races[i];
            if (string.IsNullOrEmpty(race) || villagers == null || string.IsNullOrEmpty(pb.Profession)) continue;
            Villager villager = null;
            bool reassigned = false;
            try
            {
                // A villager in the default profession is preferred, and a throwing lookup counts
                // as none found.
                villager = villagers.GetDefaultProfessionVillager(race, pb);
            }
            catch { villager = null; }
            // Taking someone from another job happens only when the reassign option is on and no
            // default-profession villager was found.
            if (villager == null && FCConfig.CopyWorkersReassign.Value)
            {
                villager = FC_PickEmployedVillager(villagers, race, pb);
                reassigned = villager != null;
            }
            if (villager == null) continue;
            try
            {
                // A taken villager is released from the old job before being placed in seat i of
                // the copy; a failure here leaves the seat empty and moves on.
                if (reassigned) villagers.ReleaseFromProfession(villager, true);
                villagers.SetProfession(villager, pb.Profession, pb, i, true);
                seated++;
            }
            catch (Exception) { }
        }
        // Loose robots are spawned at once, and only the successful spawns are counted.
        if (FCConfig.SuperCopyRobots.Value)
        {
            for (int li = 0; li < tpl.looseRobots.Count; li++)
                if (FC_SpawnLooseRobot(pb, tpl.looseRobots[li]))
                    robotSpawned++;
        }
        if (copy != null && postRepair.Count > 0) FC_RobotRepairs[copy.Id] = postRepair;  // re-attach each robot to its seat once the copy is placed
        if (spawnSlots.Count > 0)                              // spawn the robots only once the building is registered
        {
            FC_RobotSlots[copy.Id] = spawnSlots;
            // The wait runs as a coroutine on the plugin instance; without an instance the slots
            // stay recorded but nothing is spawned.
            if (Instance != null) Instance.StartCoroutine(FC_SpawnRobotsWhenRegistered(copy, tpl, spawnSlots));
            robotSpawned = -spawnSlots.Count;
        }
    }

    static System.Collections.IEnumerator FC_SpawnRobotsWhenRegistered(Eremite.Buildings.Building copy, FC_CopyTemplate tpl, List<int> slots)
    {
        // The id is read before waiting so the FC_RobotSlots entry can still be removed once copy
        // reads as null.
        int copyId = copy != null ? copy.Id : -1;
        // At 60 frames per second, the 300-frame cap is about 5 seconds of waiting for the
        // building to be registered.
        for (int frame = 0; frame < 300; frame++)            // frame cap, then go on anyway
        {
            if (copy == null) { FC_RobotSlots.Remove(copyId); yield break; }
            bool posted = false;
            try { posted = GameMB.BuildingsService.HasBuilding(copy.Id); }
            catch { posted = false; }
            // Stops waiting once the building service knows the id; after the cap the loop ends
            // and spawning is tried anyway.
            if (posted) break;
            yield return null;
        }
        ProductionBuilding pb = copy as ProductionBuilding;
        if (pb == null) yield break;
        List<int[]> repairs = new List<int[]>();
        int spawned = 0;
        for (int k = 0; k < slots.Count; k++)                                       // keep each seat vacant and re-attach the robot once construction finishes
        {
            int i = slots[k];
            // Re-checks bounds and vacancy, because a villager may have taken the seat during the
            // wait.
            if (i < 0 || i >= tpl.robotModels.Count || i >= pb.Workers.Length) continue;
            if (!pb.IsWorkplaceFree(i)) continue;
            int robot = FC_SpawnRobotIntoSlot(pb, i, tpl.robotModels[i]);
            // A positive return is treated as the spawned robot's id, and the seat and id pair is
            // kept for the repair step.
            if (robot > 0) { spawned++; repairs.Add(new int[] { i, robot }); }
        }
        // Replaces any repair list already stored for this id.
        if (repairs.Count > 0) FC_RobotRepairs[copy.Id] = repairs;                  // post-finish repair fallback
        FC_RobotSlots.Remove(copy.Id);
    }

    // re-attach the robots recorded for this copy to their seats once it is finished
    static void FC_RepairRobots(Eremite.Buildings.Building copy)
    {
        List<int[]> repairs;
        // The entry is removed before use, so each recorded list is handled by one finish at most.
        if (!FC_RobotRepairs.TryGetValue(copy.Id, out repairs)) return;
        FC_RobotRepairs.Remove(copy.Id);
        ProductionBuilding pb = copy as ProductionBuilding;
        if (pb == null || repairs == null) return;
        int repaired = 0;
        for (int k = 0; k < repairs.Count; k++)
        {
            int slot = repairs[k][0], robotId = repairs[k][1];
            if (!pb.IsWorkplaceFree(slot)) continue;                        // a worker filled it, or rescheduling took it
            Actor actor = null;
            try { actor = GameMB.ActorsService.GetActor(robotId); }
            catch { actor = null; }
            Automaton a = actor as Automaton;
            // only robots working for this building are re-attached
            if (a == null || a.state == null || a.state.workId != copy.Id) continue;
            try { pb.Join(slot, a); repaired++; }
            catch (Exception) { }
        }
    }
    // ----- super-copy capture/apply -----
    [HarmonyPatch(typeof(Eremite.Controller.Buildings.BuildingsInputController), "TryToCopy")]
    [HarmonyPrefix]
    static void FC_SuperCopy_TryToCopy_Prefix(Eremite.Buildings.Building __0)
    {
        // Runs before the game's copy logic, so the source building's state is captured first; any
        // error is swallowed so that copying itself still goes ahead.
        try { if (!FC_SuperCopyOn()) return; FC_CaptureCopyTemplate(__0); }
        catch (Exception) { }
    }

    [HarmonyPatch(typeof(Eremite.View.HUD.BuildingRequest), "CreateBuilding")]
    [HarmonyPostfix]
    static void FC_SuperCopy_CreateBuilding_Postfix(Eremite.Buildings.BuildingModel __0, ref Eremite.Buildings.Building __result)
    {
        try
        {
            if (!FC_SuperCopyOn()) return;
            if (__result == null || __0 == null) return;
            // The template key is the created building's model name, falling back to the model
            // argument's Name.
            string key = FC_ModelNameOf(__result);
            if (string.IsNullOrEmpty(key)) key = __0.Name;

            FC_CopyTemplate tpl = FC_TakeCopyTemplate(key);
            // With no captured template for this key, the new building is left as the game made
            // it.
            if (tpl == null) return;

            if (tpl.hasRecipes && FCConfig.SuperCopyRecipes.Value) FC_ApplyRecipes(__result, tpl);
            if (tpl.hasWorkers && (FCConfig.SuperCopyWorkers.Value || FCConfig.SuperCopyRobots.Value)) FC_StaffCopy(__result, tpl);

            // Upgrades can only be applied to a finished building, so the template is parked by
            // building id.
            if (tpl.hasUpgrades && tpl.level > 0 && FCConfig.SuperCopyUpgrades.Value)
            {
                float now = Time.realtimeSinceStartup;
                List<int> drop = new List<int>();
                // Drops entries older than 1800 seconds of real time: one stored at 100 s is
                // dropped at 2000 s, since 1900 exceeds 1800. Keys are collected first because a
                // dictionary cannot be changed while it is being enumerated.
                foreach (var kv in FC_PendingCopies) if (now - kv.Value.at > 1800f) drop.Add(kv.Key);
                for (int i = 0; i < drop.Count; i++) FC_PendingCopies.Remove(drop[i]);
                FC_PendingCopies[__result.Id] = tpl;          // apply once construction finishes
            }
        }
        catch (Exception) { }
    }

    [HarmonyPatch(typeof(Eremite.Buildings.Building), "FinishConstruction")]
    [HarmonyPostfix]
    static void FC_SuperCopy_FinishConstruction_Postfix(Eremite.Buildings.Building __instance)
    {
        try
        {
            if (__instance == null) return;
            FC_CopyTemplate tpl;
            if (FC_PendingCopies.TryGetValue(__instance.Id, out tpl))
            {
                FC_PendingCopies.Remove(__instance.Id);
                // Pending upgrades are applied once, and then the entry is gone.
                FC_ApplyUpgrades(__instance, tpl);
            }
            // Runs for every finished building and returns early when no repairs were recorded for
            // it.
            FC_RepairRobots(__instance);
        }
        catch (Exception) { }
    }

    [HarmonyPatch(typeof(GameController), "StartGame")]
    [HarmonyPostfix]
    static void ApplyCheatsAtStart()
    {
        try
        {
            // Nothing is applied unless a game is actually running.
            if (!GameController.IsGameActive) return;
            try
            {
                // Each start step has its own try, so a hostility failure doesn't skip the
                // building flags or the audit.
                // Added hostility is applied at each StartGame, including loading a save.
                SO.HostilityService.AddEffectHostility(FCConfig.StartHostility.Value);
            }
            catch { }
            try { EnsureBuildingFlags("StartGame"); }
            catch { }
            // The audit is outside the inner tries, so an error there falls to the outer catch and
            // is logged.
            RunStartupAudit("StartGame");
        }
        catch (Exception ex)
        {
            Plugin.Instance.Logger.LogError("FC ERR ApplyCheatsAtStart: " + ex.Message);
        }
    }

    // Impatience: scale the reputation penalty speed
    [HarmonyPatch(typeof(ReputationService), "GetReputationPenaltySpeed")]
    [HarmonyPostfix]
    static void PatchImpatienceRate(ref float __result)
    {
        // Multiplies the game's value; with a base of 0.5 and a multiplier of 2 the penalty speed
        // becomes 1.0, and 1 leaves it unchanged.
        __result = __result * FCConfig.ImpatienceMultiplier.Value;
    }

    // Woodcutter: extra profession bonus speed
    [HarmonyPatch(typeof(EffectsService), "GetProfessionBonusSpeed")]
    [HarmonyPostfix]
    static void PatchWoodcutterWalk(string profession, ref float __result)
    {
        // Any profession whose name contains "wood" in any letter case gets the bonus, added on
        // top of the existing speed.
        if (profession != null &&
            profession.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0)
            __result = __result + FCConfig.WoodcutterWalkBonus.Value;
    }

    // Woodcutter: production rate multiplier
    [HarmonyPatch(typeof(EffectsService), "GetInternalProductionRate")]
    [HarmonyPostfix]
    static void PatchWoodcutterWork(Building building, ref float __result)
    {
        try
        {
            if (building == null) return;
            var bm = building.BuildingModel;
            var prof = bm != null ? bm.Profession : null;
            // Matches on the profession's Unity object name rather than a display name.
            string pname = prof != null ? prof.name : null;
            if (pname != null && pname.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0)
                __result = __result * FCConfig.WoodcutterWorkMultiplier.Value;
        }
        catch { }
    }

    // ---------- Hearth / Camp coverage ----------
    /// <summary>
    /// Coverage is scaled from several hooks so it is in place whichever runs first. Repeated calls
    /// return early through the guard in EnsureCoverageScaled.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Controller.MainController), "OnServicesReady")]
    [HarmonyPostfix]
    static void ScaleCoverageOnServicesReady()
    {
        EnsureCoverageScaled("OnServicesReady");
    }

    [HarmonyPatch(typeof(ResourcesService), "PrepareCampsMatrix")]
    [HarmonyPrefix]
    static void ScaleCoverageBeforeCampsMatrix()
    {
        EnsureCoverageScaled("PrepareCampsMatrix");
    }

    [HarmonyPatch(typeof(GameLoader), "SetUpInitialState")]
    [HarmonyPrefix]
    static void ScaleCoverageBeforeSettlement()
    {
        EnsureCoverageScaled("SetUpInitialState");
    }

    [HarmonyPatch(typeof(Eremite.Buildings.Hearth), "SetUp")]
    [HarmonyPostfix]
    static void ScaleCoverageOnHearthSetUp()
    {
        EnsureCoverageScaled("Hearth.SetUp");
    }

    [HarmonyPatch(typeof(Eremite.Buildings.Camp), "SetUp")]
    [HarmonyPostfix]
    static void ScaleCoverageOnCampSetUp()
    {
        EnsureCoverageScaled("Camp.SetUp");
    }

    /// <summary>
    /// Prefers Name and falls back to the Unity object name when Name is empty or throws.
    /// </summary>
    static string CoverageKey(BuildingModel model)
    {
        try
        {
            if (!string.IsNullOrEmpty(model.Name)) return model.Name;
        }
        catch { }
        return model.name;
    }

    /// <summary>
    /// The first value seen for a key becomes its base and is never replaced. For example, a
    /// hubRange first seen as 10 with a multiplier of 1.5 becomes 15, and a later call still scales
    /// from 10, so the result stays 15 instead of compounding.
    /// </summary>
    static float CoverageBase(Dictionary<string, float> bases, string key, float current)
    {
        float baseValue;
        if (bases.TryGetValue(key, out baseValue)) return baseValue;
        bases[key] = current;
        return current;
    }

    static void EnsureCoverageScaled(string where)
    {
        try
        {
            var mc = MainController.Instance;
            var settings = mc != null ? mc.Settings : null;
            if (settings == null || settings.Buildings == null || settings.Buildings.Length == 0) return;
            // Skips work only when scaling was already applied to this same array instance and the
            // spot check still holds, so a new settings array or a reset value triggers a rerun.
            if (_coverageApplied && ReferenceEquals(_coverageScaledFor, settings.Buildings) && CoverageSpotCheck()) return;

            float hearthMult = FCConfig.HearthRangeMultiplier.Value;
            float campMult = FCConfig.CampRangeMultiplier.Value;
            int hearthCount = 0;
            int campCount = 0;

            foreach (var bm in settings.Buildings)
            {
                var hm = bm as HearthModel;
                if (hm != null)
                {
                    string key = CoverageKey(bm);
                    float baseRange = CoverageBase(CoverageHearthBase, key, hm.hubRange);
                    float expected = baseRange * hearthMult;
                    // The tolerance keeps float rounding from causing needless rewrites.
                    if (Math.Abs(hm.hubRange - expected) > 0.0005f)
                        hm.hubRange = expected;
                    hearthCount++;
                    // Moves on to the next model so a hearth model is never also tested as a camp.
                    continue;
                }

                var cm = bm as CampModel;
                if (cm != null)
                {
                    string key = CoverageKey(bm);
                    float baseRange = CoverageBase(CoverageCampBase, key, cm.maxDistance);
                    float expected = baseRange * campMult;
                    if (Math.Abs(cm.maxDistance - expected) > 0.0005f)
                        cm.maxDistance = expected;
                    campCount++;
                }
            }

            // Records the array that was scaled, for the reference check on later calls.
            _coverageScaledFor = settings.Buildings;
            _coverageApplied = true;
            Plugin.LogInfo("FC: coverage applied at " + where + " — " + hearthCount + " hearths x" + hearthMult + ", " + campCount + " camps x" + campMult);
        }
        catch (Exception ex)
        {
            Plugin.Instance.Logger.LogError("FC COVERAGE: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks only the first hearth or camp model found and returns that result. It returns false
    /// when neither exists or on error. It may also record a base on first sight.
    /// </summary>
    static bool CoverageSpotCheck()
    {
        try
        {
            var mc = MainController.Instance;
            var settings = mc != null ? mc.Settings : null;
            if (settings == null || settings.Buildings == null) return false;
            float hearthMult = FCConfig.HearthRangeMultiplier.Value;
            float campMult = FCConfig.CampRangeMultiplier.Value;
            foreach (var bm in settings.Buildings)
            {
                var hm = bm as HearthModel;
                if (hm != null)
                {
                    string key = CoverageKey(bm);
                    float baseRange = CoverageBase(CoverageHearthBase, key, hm.hubRange);
                    return Math.Abs(hm.hubRange - (baseRange * hearthMult)) <= 0.0005f;
                }
                var cm = bm as CampModel;
                if (cm != null)
                {
                    string key = CoverageKey(bm);
                    float baseRange = CoverageBase(CoverageCampBase, key, cm.maxDistance);
                    return Math.Abs(cm.maxDistance - (baseRange * campMult)) <= 0.0005f;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Patches only the single-string overload of GetText.
    /// </summary>
    [HarmonyPatch(typeof(MB), "GetText", new Type[] { typeof(string) })]
    [HarmonyPostfix]
    static void MB_GetText(string key, ref string __result)
    {
        try
        {
            // Whatever the language, the text for this one key is replaced with the fixed string
            // below.
            if (key == "GameUI_WorkerSlot_AutomatonTooltip_Desc")
                __result = "\u4f7f\u7528\u5148\u8fdb\u7684\u673a\u5668\u4eba\u6280\u672f\u4ee3\u66ff\u5de5\u4eba\u5de5\u4f5c\uff0c\u751f\u4ea7\u65f6\u95f4\u5927\u5e45\u7f29\u77ed\uff0c\u4ea7\u51fa\u500d\u7387\u5927\u5e45\u63d0\u5347\u3002";
        }
        catch { }
    }

}
