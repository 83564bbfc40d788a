/*
 * Harmony patches that let workshops and blight posts fall back to other recipes and other
 * ingredients when their active ones cannot run, and make the recipe panel show the result. The
 * production patches share one decision order: if an active recipe can start, the game's own logic
 * stands; if none can but at least one recipe is active, the best idle recipe that can start is
 * used instead, ranked by higher prio and then smaller lastPicked. The hauling postfixes act only
 * when the game found nothing to fetch, building a GoodRequest through
 * FC_TryBuildIngredientRequest for active recipes or FC_TryBuildStandInRequest for one idle
 * recipe. The ingredient patches accept a set as covered, or swap in a substitute member, through
 * FC_SetCovered and FC_FindInSet, and the slot patches show that substitute's icon, count and
 * model. Every patch catches its own exceptions and then leaves the original behaviour or result
 * in place.
 */
using BepInEx;
using HarmonyLib;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters;
using Eremite.Model;
using Eremite.Services;
using Eremite.View.HUD;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WelroDex
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a haul request for one member of an ingredient set, preferring allowed members
        /// over disallowed ones and higher priority over lower; within the same pass and priority,
        /// the first member in array order wins. Returns false when the set is null or empty or
        /// when no member can be sourced from another building.
        /// </summary>
        private static bool FC_TryBuildRequestForSet(IngredientState[] set, Vector2 entrance, int maxCapacity, int buildingId, out GoodRequest request, out string goodName)
        {
            // Both outputs are set before any check, so every false return leaves them as
            // GoodRequest.None and null.
            request = GoodRequest.None;
            goodName = null;
            if (set == null || set.Length == 0)
            {
                return false;
            }

            // Each ingredient is tried in exactly one pass: the first pass takes only members
            // whose allowed flag is true, the second only members whose flag is false. Within a
            // pass, priority runs from 3 down to 0, so a member with a priority outside 0 to 3 is
            // never requested.
            for (int strictPass = 0; strictPass < 2; strictPass++)
            {
                bool relaxedPass = strictPass == 1;

                for (int priority = 3; priority >= 0; priority--)
                {
                    for (int i = 0; i < set.Length; i++)
                    {
                        IngredientState ingredient = set[i];
                        // FC_IngredientPickable gates each member before its priority or pass is
                        // compared.
                        if (!FC_IngredientPickable(ingredient))
                        {
                            continue;
                        }
                        if (ingredient.priority != priority)
                        {
                            continue;
                        }
                        if (ingredient.allowed == relaxedPass)
                        {
                            continue;
                        }

                        // A storage owned by this same building is skipped, so the building never
                        // requests goods out of itself.
                        IStorage storage = FC_FindStorage(ingredient.good.name, entrance);
                        if (storage == null || storage.Owner == null || storage.Owner.Id == buildingId)
                        {
                            continue;
                        }

                        // The amount is capped by the caller's maximum: with 12 units reported by
                        // GetAmountWithLimit and maxCapacity 5 the request is for 5; with nothing
                        // reported, or a maxCapacity of 0, the member is skipped.
                        int amount = Mathf.Min(storage.GetAmountWithLimit(ingredient.good.name), maxCapacity);
                        if (amount <= 0)
                        {
                            continue;
                        }

                        // The request runs from the storage's owner to this building, and the
                        // first member that qualifies ends the whole search.
                        request = new GoodRequest(ingredient.good.name, amount, storage.Owner.Id, buildingId);
                        goodName = ingredient.good.name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the indices of recipes whose active flag equals wantActive and that pass usable
        /// (a null usable accepts them all), ordered by prio descending and then lastPicked
        /// ascending. Null entries are skipped, and a null list gives an empty result.
        /// </summary>
        private static List<int> FC_RankRecipeIndices(List<WorkshopRecipeState> recipes, bool wantActive, Func<WorkshopRecipeState, bool> usable)
        {
            List<int> order = new List<int>();
            if (recipes == null)
            {
                return order;
            }

            for (int recipeIndex = 0; recipeIndex < recipes.Count; recipeIndex++)
            {
                WorkshopRecipeState recipe = recipes[recipeIndex];
                if (recipe == null || recipe.active != wantActive)
                {
                    continue;
                }
                if (usable != null && !usable(recipe))
                {
                    continue;
                }

                // Insertion sort: a new index goes in front of the first ranked recipe it beats,
                // meaning one with lower prio, or equal prio and larger lastPicked; otherwise it
                // is appended. Exact ties keep list order. Example: prios 1, 2, 2 with lastPicked
                // 0, 5, 3 give [0], then [1, 0], then [2, 1, 0].
                int insertAt = order.Count;
                for (int rankedPos = 0; rankedPos < order.Count; rankedPos++)
                {
                    WorkshopRecipeState rankedRecipe = recipes[order[rankedPos]];
                    if (recipe.prio > rankedRecipe.prio)
                    {
                        insertAt = rankedPos;
                        break;
                    }
                    if (recipe.prio == rankedRecipe.prio && recipe.lastPicked < rankedRecipe.lastPicked)
                    {
                        insertAt = rankedPos;
                        break;
                    }
                }

                order.Insert(insertAt, recipeIndex);
            }

            return order;
        }

        /// <summary>
        /// Looks for a good to haul for the active recipes, the most preferred first, restricted to
        /// those under their limit that pass the four-argument FC_RecipeCanBeStocked check.
        /// goodName is returned only for logging and names the good, the set index and the recipe
        /// model.
        /// </summary>
        private static bool FC_TryBuildIngredientRequest(
            List<WorkshopRecipeState> recipes,
            GoodsCollection storage,
            Vector2 entrance,
            int maxCapacity,
            int buildingId,
            Func<WorkshopRecipeState, bool> reachedLimit,
            out GoodRequest request,
            out string goodName)
        {
            request = GoodRequest.None;
            goodName = null;
            if (recipes == null || storage == null)
            {
                return false;
            }

            // The ranked order decides whose missing goods are fetched first; idle recipes are
            // never ranked here.
            List<int> order = FC_RankRecipeIndices(
                recipes,
                true,
                recipe => !reachedLimit(recipe) && FC_RecipeCanBeStocked(recipe, storage, entrance, false));

            for (int c = 0; c < order.Count; c++)
            {
                WorkshopRecipeState recipe = recipes[order[c]];
                // A recipe that FC_RecipeCanStart already accepts needs nothing hauled, so it is
                // passed over however high it ranks.
                if (FC_RecipeCanStart(recipe, storage, false))
                {
                    continue;
                }

                IngredientState[][] sets = recipe.ingredients;
                if (sets == null)
                {
                    continue;
                }

                for (int s = 0; s < sets.Length; s++)
                {
                    IngredientState[] set = sets[s];
                    if (set == null || set.Length == 0)
                    {
                        continue;
                    }
                    // Sets that storage already covers need no request; only the first uncovered
                    // set that can be sourced produces one.
                    if (FC_SetCovered(set, storage, false))
                    {
                        continue;
                    }

                    GoodRequest built;
                    string builtGoodName;
                    if (!FC_TryBuildRequestForSet(set, entrance, maxCapacity, buildingId, out built, out builtGoodName))
                    {
                        // If an uncovered set cannot be sourced, this recipe's later sets are not
                        // tried and the search moves to the next ranked recipe, so no goods are
                        // requested for a recipe that would still lack this set.
                        break;
                    }

                    request = built;
                    // The set index and recipe model are appended so that each distinct haul gets
                    // its own throttled log key.
                    goodName = builtGoodName + " (set " + s + " of " + recipe.model + ")";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the index of the single best recipe whose active flag equals wantActive and that
        /// passes usable, or -1 when none qualifies or the list is null. It uses the same
        /// preference as FC_RankRecipeIndices, but on an exact tie of prio and lastPicked the later
        /// index wins, because only a strictly larger lastPicked is skipped.
        /// </summary>
        private static int FC_PickBestRecipeIndex(List<WorkshopRecipeState> recipes, bool wantActive, Func<WorkshopRecipeState, bool> usable)
        {
            if (recipes == null)
            {
                return -1;
            }

            // Any recipe with prio 0 or more beats these starting values. Example: prios 2, 3, 3
            // with lastPicked 1, 7, 4: index 0 is taken, index 1 replaces it on higher prio, and
            // index 2 replaces that on equal prio and smaller lastPicked, so the result is 2.
            int bestIndex = -1;
            int bestPrio = -1;
            float bestLastPicked = float.MaxValue;

            for (int i = 0; i < recipes.Count; i++)
            {
                WorkshopRecipeState recipe = recipes[i];
                if (recipe == null || recipe.active != wantActive)
                {
                    continue;
                }
                if (usable != null && !usable(recipe))
                {
                    continue;
                }
                if (recipe.prio < bestPrio)
                {
                    continue;
                }
                if (recipe.prio == bestPrio && recipe.lastPicked > bestLastPicked)
                {
                    continue;
                }

                bestIndex = i;
                bestPrio = recipe.prio;
                bestLastPicked = recipe.lastPicked;
            }

            return bestIndex;
        }

        /// <summary>
        /// Builds a haul request for the best idle recipe that is under its limit and passes the
        /// three-argument FC_RecipeCanBeStocked check, so that it can stand in for active recipes
        /// that cannot run. Only the first set with no usable member in storage is examined; a null
        /// set, an empty set or an uncovered set with no sourceable member ends the search with
        /// false.
        /// </summary>
        private static bool FC_TryBuildStandInRequest(
            List<WorkshopRecipeState> recipes,
            GoodsCollection storage,
            Vector2 entrance,
            int maxCapacity,
            int buildingId,
            Func<WorkshopRecipeState, bool> reachedLimit,
            out GoodRequest request)
        {
            request = GoodRequest.None;
            if (recipes == null || storage == null)
            {
                return false;
            }

            int idleIndex = FC_PickBestRecipeIndex(
                recipes,
                false,
                recipe => !reachedLimit(recipe) && FC_RecipeCanBeStocked(recipe, storage, entrance));
            if (idleIndex < 0)
            {
                return false;
            }

            // The recipe is fixed at this point, so failing here does not fall back to the next
            // idle recipe.
            IngredientState[][] sets = recipes[idleIndex].ingredients;
            if (sets == null)
            {
                return false;
            }

            for (int s = 0; s < sets.Length; s++)
            {
                IngredientState[] set = sets[s];
                if (set == null)
                {
                    return false;
                }

                // A set counts as covered as soon as storage.Contains reports any usable member of
                // it.
                bool alreadyInStorage = false;
                for (int i = 0; i < set.Length; i++)
                {
                    IngredientState ingredient = set[i];
                    if (!FC_IngredientUsable(ingredient))
                    {
                        continue;
                    }
                    if (storage.Contains(ingredient.good))
                    {
                        alreadyInStorage = true;
                        break;
                    }
                }
                if (alreadyInStorage)
                {
                    continue;
                }

                // Members are tried in array order, with no priority or allowed ordering, and the
                // building's own storage is excluded as in FC_TryBuildRequestForSet.
                for (int i = 0; i < set.Length; i++)
                {
                    IngredientState ingredient = set[i];
                    if (!FC_IngredientUsable(ingredient))
                    {
                        continue;
                    }

                    IStorage found = FC_FindStorage(ingredient.good.name, entrance);
                    if (found == null || found.Owner == null || found.Owner.Id == buildingId)
                    {
                        continue;
                    }

                    // Same cap as in FC_TryBuildRequestForSet: the smaller of what the found
                    // storage reports and the caller's maximum.
                    int amount = Mathf.Min(found.GetAmountWithLimit(ingredient.good.name), maxCapacity);
                    if (amount <= 0)
                    {
                        continue;
                    }

                    request = new GoodRequest(ingredient.good.name, amount, found.Owner.Id, buildingId);
                    return true;
                }

                // Reached when the first uncovered set has no member that can be fetched; later
                // sets are not tried.
                return false;
            }

            return false;
        }

        // ============================================================
        // WORKSHOP RECIPE AUTO-SWITCH
        // ============================================================
        //
        // When no active recipe of a workshop can start, pick the best
        // idle recipe that can. Iteration order is (prio DESC,
        // lastPicked ASC).
        // ============================================================

        [HarmonyPatch(typeof(Workshop), "GetNextRecipeIndex")]
        [HarmonyPrefix]
        private static bool FC_Workshop_GetNextRecipeIndex_Prefix(Workshop __instance, ref int __result)
        {
            // Returning true lets the game's GetNextRecipeIndex run; returning false skips it and
            // keeps the index written to __result. Every early exit and any exception therefore
            // defer to the original.
            try
            {
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return true;
                }
                if (__instance == null)
                {
                    return true;
                }

                WorkshopState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return true;
                }

                GoodsCollection storage = state.ingredientsStorage;

                // One predicate serves both the active and the idle search: the building's own
                // ReachedLimit check plus FC_RecipeCanStartEff against this building's ingredient
                // storage.
                Func<WorkshopRecipeState, bool> usable =
                    recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage);

                // If any active recipe can start, the game's own choice stands.
                int activeBest = FC_PickBestRecipeIndex(state.recipes, true, usable);
                if (activeBest >= 0)
                {
                    return true;
                }

                // With no active recipe at all, nothing is substituted.
                int activeAny = FC_PickBestRecipeIndex(state.recipes, true, null);
                if (activeAny < 0)
                {
                    return true;
                }

                int idleBest = FC_PickBestRecipeIndex(state.recipes, false, usable);
                if (idleBest < 0)
                {
                    return true;
                }

                // Example: the active recipe at index 0 is blocked, and idle recipes at 1 (prio 1)
                // and 2 (prio 2) can both start; idleBest is 2 and the original is skipped.
                __result = idleBest;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // Reports goods for production when an idle recipe can stand in
        // for the active ones.
        [HarmonyPatch(typeof(Workshop), "HaveGoodsForAnyProduction")]
        [HarmonyPostfix]
        private static void FC_Workshop_HaveGoodsForAnyProduction_Postfix(Workshop __instance, ref bool __result)
        {
            // Only a false result is revisited; a true result from the game is never turned false.
            try
            {
                if (__result)
                {
                    return;
                }
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                WorkshopState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return;
                }
                GoodsCollection storage = state.ingredientsStorage;

                // At least one active recipe is required, as in the switch prefix, so the result
                // stays false when every recipe is inactive.
                if (FC_PickBestRecipeIndex(state.recipes, true, null) < 0)
                {
                    return;
                }

                // The active check comes first; either it or an idle recipe passing the same
                // predicate turns the result true, matching what the GetNextRecipeIndex prefix
                // would then choose.
                if (FC_PickBestRecipeIndex(
                        state.recipes,
                        true,
                        recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage)) >= 0)
                {
                    __result = true;
                    return;
                }

                if (FC_PickBestRecipeIndex(
                        state.recipes,
                        false,
                        recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage)) >= 0)
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(Workshop), "GetBestGoodToObtain")]
        [HarmonyPostfix]
        private static void FC_Workshop_GetBestGoodToObtain_Postfix(Workshop __instance, int __0, ref GoodRequest __result)
        {
            // __0 is used as the largest amount a request may carry, and __result is replaced only
            // when the game returned GoodRequest.None.
            try
            {
                if (!__result.IsNone())
                {
                    return;
                }
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return;
                }
                if (!FCConfig.RecipeAutoSwitchHaulIngredients.Value)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                WorkshopState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return;
                }
                // A sleeping building gets no extra requests.
                if (state.isSleeping)
                {
                    return;
                }

                GoodsCollection storage = state.ingredientsStorage;

                Func<WorkshopRecipeState, bool> usable =
                    recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage);

                // No active recipe means no extra hauling, as in the switch prefix.
                if (FC_PickBestRecipeIndex(state.recipes, true, null) < 0)
                {
                    return;
                }

                GoodRequest built;
                string goodName;
                // Hauling for active recipes is tried before checking whether any recipe can
                // start, so a missing set for a preferred active recipe is fetched even while
                // another recipe could run.
                if (FC_IngredientFallbackOn()
                    && FC_TryBuildIngredientRequest(
                            state.recipes,
                            storage,
                            __instance.EntranceCenter,
                            __0,
                            __instance.Id,
                            recipe => __instance.ReachedLimit(recipe),
                            out built,
                            out goodName))
                {
                    __result = built;
                    FC_LogThrottled("ing-haul:" + goodName, 5f);
                    return;
                }

                // If any active or idle recipe can already start, nothing more is fetched and
                // __result stays None.
                if (FC_PickBestRecipeIndex(state.recipes, true, usable) >= 0)
                {
                    return;
                }

                if (FC_PickBestRecipeIndex(state.recipes, false, usable) >= 0)
                {
                    return;
                }

                GoodRequest standInRequest;
                // Last resort: fetch an ingredient for the best idle recipe so that it can stand
                // in.
                if (FC_TryBuildStandInRequest(
                        state.recipes,
                        storage,
                        __instance.EntranceCenter,
                        __0,
                        __instance.Id,
                        recipe => __instance.ReachedLimit(recipe),
                        out standInRequest))
                {
                    __result = standInRequest;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(Workshop), "HasAnyIngredientFrom")]
        [HarmonyPostfix]
        private static void FC_Workshop_HasAnyIngredientFrom_Postfix(Workshop __instance, IngredientState[] __0, ref bool __result)
        {
            // Turns a false answer true when FC_SetCovered, called with false as its third
            // argument, accepts the set from this building's ingredient storage; a true answer is
            // left unchanged.
            try
            {
                if (__result)
                {
                    return;
                }
                if (!FC_IngredientFallbackOn())
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                WorkshopState state = __instance.state;
                if (state == null || __0 == null)
                {
                    return;
                }
                GoodsCollection storage = state.ingredientsStorage;
                if (storage == null)
                {
                    return;
                }

                if (FC_SetCovered(__0, storage, false))
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(Workshop), "GetIngredientFromSet")]
        [HarmonyPrefix]
        private static bool FC_Workshop_GetIngredientFromSet_Prefix(Workshop __instance, WorkshopRecipeState __0, int __1, ref Good __result)
        {
            // __0 is the recipe and __1 the set index; any failed check returns true so that the
            // game picks the ingredient itself.
            try
            {
                if (!FC_IngredientFallbackOn())
                {
                    return true;
                }
                if (__instance == null || __0 == null)
                {
                    return true;
                }

                WorkshopState state = __instance.state;
                if (state == null)
                {
                    return true;
                }
                GoodsCollection storage = state.ingredientsStorage;
                if (storage == null)
                {
                    return true;
                }

                IngredientState[][] sets = __0.ingredients;
                // A null set array or an out-of-range index is left to the original.
                if (sets == null || __1 < 0 || __1 >= sets.Length)
                {
                    return true;
                }

                IngredientState[] set = sets[__1];
                if (set == null || set.Length == 0)
                {
                    return true;
                }

                // If the game's lookup throws, lastPicked falls back to 0 so that the search below
                // still runs.
                int lastPicked = 0;
                try
                {
                    lastPicked = __instance.GetLastPickedIngredientFor(__0, __1);
                }
                catch
                {
                    lastPicked = 0;
                }

                // When the first FC_FindInSet call, with true, finds a member, the game's own
                // choice is kept; only otherwise is the call with false asked for a substitute.
                if (FC_FindInSet(set, lastPicked, storage, true) != null)
                {
                    return true;
                }

                IngredientState substitute = FC_FindInSet(set, lastPicked, storage, false);
                if (substitute == null)
                {
                    // With no substitute either, the original runs and decides for itself.
                    return true;
                }

                // Skipping the original makes the substitute the good used for this set.
                __result = substitute.good;
                FC_LogThrottled("ing-sw:" + __0.model + ":" + __1, 5f);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // ============================================================
        // INGREDIENT SLOT OVERLAY
        // ============================================================
        //
        // Drives the workshop panel's ingredient slots to show the
        // highest priority in-storage substitute when no allowed
        // member of the set is in storage.

        private static bool FC_GoodAvailableForDisplay(IngredientState ingredient)
        {
            // A member counts as available when the settlement-wide StorageService reports at
            // least the good's amount, not when the building's own ingredient storage does. A
            // missing service or any exception gives false.
            if (!FC_IngredientPickable(ingredient))
            {
                return false;
            }
            try
            {
                IStorageService storageSvc = GameMB.StorageService;
                if (storageSvc == null)
                {
                    return false;
                }
                // Example: a member needing 4 with 3 reported is not available; with 4 reported it
                // is.
                return storageSvc.GetAmountWithLimit(ingredient.good.name) >= ingredient.good.amount;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses the member a slot should show in place of the game's: scanning priority 3 down
        /// to 0, it notes the first available allowed member and the first available member of any
        /// kind. It returns null with substituted false when fallback is off, the set is null or
        /// empty, an allowed member is available, or nothing is available; otherwise it returns the
        /// highest-priority available disallowed member. Example: allowed A at priority 3
        /// unavailable, disallowed B at 2 and C at 1 both available gives B.
        /// </summary>
        private static IngredientState FC_PickDisplayedIngredient(IngredientState[] set, out bool substituted)
        {
            substituted = false;
            if (!FC_IngredientFallbackOn() || set == null || set.Length == 0)
            {
                return null;
            }

            IngredientState allowedInStorage = null;
            IngredientState anyInStorage = null;
            for (int priority = 3; priority >= 0; priority--)
            {
                for (int i = 0; i < set.Length; i++)
                {
                    IngredientState ingredient = set[i];
                    if (!FC_IngredientPickable(ingredient))
                    {
                        continue;
                    }
                    if (ingredient.priority != priority)
                    {
                        continue;
                    }
                    if (!FC_GoodAvailableForDisplay(ingredient))
                    {
                        continue;
                    }
                    if (allowedInStorage == null && ingredient.allowed)
                    {
                        allowedInStorage = ingredient;
                    }
                    if (anyInStorage == null)
                    {
                        anyInStorage = ingredient;
                    }
                }
            }

            if (allowedInStorage != null)
            {
                return null;
            }
            if (anyInStorage == null || anyInStorage.allowed)
            {
                return null;
            }

            substituted = true;
            // The log key holds only the good name, so repeated slot redraws for the same
            // substitute share one throttled key.
            FC_LogThrottled("ui-sub:" + anyInStorage.good.name, 5f);
            return anyInStorage;
        }

        [HarmonyPatch(typeof(IngredientSlot), "GetIcon")]
        [HarmonyPostfix]
        private static void FC_IngredientSlot_GetIcon_Postfix(IngredientSlot __instance, ref Sprite __result)
        {
            // The icon, counter and model postfixes each call FC_PickDisplayedIngredient on their
            // own with the slot's set; they change the result only when a substitution is
            // reported.
            try
            {
                bool sub;
                IngredientState shown = FC_PickDisplayedIngredient(__instance.state, out sub);
                if (!sub || shown == null)
                {
                    return;
                }
                Sprite sprite = null;
                try
                {
                    // If the icon lookup throws or returns null, the game's icon stays.
                    sprite = MB.Settings.GetGoodIcon(shown.good.name);
                }
                catch
                {
                    sprite = null;
                }
                if (sprite != null)
                {
                    __result = sprite;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(IngredientSlot), "GetCounter")]
        [HarmonyPostfix]
        private static void FC_IngredientSlot_GetCounter_Postfix(IngredientSlot __instance, ref string __result)
        {
            try
            {
                bool sub;
                IngredientState shown = FC_PickDisplayedIngredient(__instance.state, out sub);
                if (!sub || shown == null)
                {
                    return;
                }
                // The counter shows the substitute's required amount, not the amount in storage.
                __result = shown.good.amount.ToString();
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(IngredientSlot), "GetGood")]
        [HarmonyPostfix]
        private static void FC_IngredientSlot_GetGood_Postfix(IngredientSlot __instance, ref GoodModel __result)
        {
            try
            {
                bool sub;
                IngredientState shown = FC_PickDisplayedIngredient(__instance.state, out sub);
                if (!sub || shown == null)
                {
                    return;
                }
                GoodModel model = null;
                try
                {
                    // As with the icon, a failed or null lookup keeps the game's model.
                    model = MB.Settings.GetGood(shown.good);
                }
                catch
                {
                    model = null;
                }
                if (model != null)
                {
                    __result = model;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(WorkshopRecipeSlot), "HasGoodsToStart")]
        [HarmonyPostfix]
        private static void FC_RecipeSlot_HasGoodsToStart_Postfix(WorkshopRecipeSlot __instance, IngredientState[] __0, ref bool __result)
        {
            // Lets a recipe slot report that it can start when FC_SetCovered accepts the set from
            // the workshop's ingredient storage goods, using the same check as the
            // HasAnyIngredientFrom postfixes.
            try
            {
                if (__result)
                {
                    return;
                }
                if (!FC_IngredientFallbackOn())
                {
                    return;
                }
                if (__instance == null || __0 == null || __0.Length == 0)
                {
                    return;
                }

                IWorkshop workshop = __instance.workshop;
                if (workshop == null)
                {
                    return;
                }
                BuildingIngredientsStorage storage = workshop.IngredientsStorage;
                if (storage == null)
                {
                    return;
                }

                if (FC_SetCovered(__0, storage.goods, false))
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }
        // ============================================================
        // BLIGHT POST RECIPE AUTO-SWITCH
        // ============================================================
        //
        // Mirrors the workshop auto-switch for blight posts: when no active recipe
        // can start, produce the best idle recipe that can.
        // ============================================================

        [HarmonyPatch(typeof(BlightPost), "CreateRandomPossibleProduction")]
        [HarmonyPrefix]
        private static bool FC_BlightPost_CreateRandomPossibleProduction_Prefix(BlightPost __instance, Actor __0, ref WorkshopProductionState __result)
        {
            // Same decision order as the workshop GetNextRecipeIndex prefix; returning false skips
            // the game's random pick.
            try
            {
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return true;
                }
                if (__instance == null)
                {
                    return true;
                }

                BlightPostState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return true;
                }

                GoodsCollection storage = state.ingredientsStorage;

                Func<WorkshopRecipeState, bool> usable =
                    recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage);

                int activeBest = FC_PickBestRecipeIndex(state.recipes, true, usable);
                if (activeBest >= 0)
                {
                    return true;
                }

                int activeAny = FC_PickBestRecipeIndex(state.recipes, true, null);
                if (activeAny < 0)
                {
                    return true;
                }

                int idleBest = FC_PickBestRecipeIndex(state.recipes, false, usable);
                if (idleBest < 0)
                {
                    return true;
                }

                // The original returns a production state rather than an index, so a shared
                // production is built for the chosen idle recipe's model, passing the actor __0
                // through.
                __result = __instance.CreateSharedProduction(__instance.GetRecipeModel(state.recipes[idleBest]), __0);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // Reports goods for production when a recipe, active or idle,
        // can be started.
        [HarmonyPatch(typeof(BlightPost), "HaveGoodsForAnyProduction")]
        [HarmonyPostfix]
        private static void FC_BlightPost_HaveGoodsForAnyProduction_Postfix(BlightPost __instance, ref bool __result)
        {
            // Behaves like the workshop HaveGoodsForAnyProduction postfix: it needs an active
            // recipe, then sets true when an active or idle recipe passes the usable check.
            try
            {
                if (__result)
                {
                    return;
                }
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                BlightPostState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return;
                }
                GoodsCollection storage = state.ingredientsStorage;

                if (FC_PickBestRecipeIndex(state.recipes, true, null) < 0)
                {
                    return;
                }

                if (FC_PickBestRecipeIndex(
                        state.recipes,
                        true,
                        recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage)) >= 0)
                {
                    __result = true;
                    return;
                }

                if (FC_PickBestRecipeIndex(
                        state.recipes,
                        false,
                        recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage)) >= 0)
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        // ============================================================
        // BLIGHT POST INGREDIENT HAULING
        // ============================================================
        //
        // When no recipe can start, pull missing ingredients for the
        // active recipes first, then stand in with an idle recipe.
        // ============================================================

        [HarmonyPatch(typeof(BlightPost), "GetBestGoodToObtain")]
        [HarmonyPostfix]
        private static void FC_BlightPost_GetBestGoodToObtain_Postfix(BlightPost __instance, int __0, ref GoodRequest __result)
        {
            // Unlike the workshop version, this first checks whether any recipe can start and only
            // then hauls for active recipes, so no ingredient is fetched while an active or idle
            // recipe could run.
            try
            {
                if (!__result.IsNone())
                {
                    return;
                }
                if (!FCConfig.EnableRecipeAutoSwitch.Value)
                {
                    return;
                }
                if (!FCConfig.RecipeAutoSwitchHaulIngredients.Value)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                BlightPostState state = __instance.state;
                if (state == null || state.recipes == null)
                {
                    return;
                }
                if (state.isSleeping)
                {
                    return;
                }

                GoodsCollection storage = state.ingredientsStorage;

                Func<WorkshopRecipeState, bool> usable =
                    recipe => !__instance.ReachedLimit(recipe) && FC_RecipeCanStartEff(recipe, storage);

                // An active recipe that can start means the blight post has work, and __result
                // stays None.
                if (FC_PickBestRecipeIndex(state.recipes, true, usable) >= 0)
                {
                    return;
                }

                if (FC_PickBestRecipeIndex(state.recipes, false, usable) >= 0)
                {
                    return;
                }

                // Hauling needs at least one active recipe, as in the other patches.
                if (FC_PickBestRecipeIndex(state.recipes, true, null) < 0)
                {
                    return;
                }

                GoodRequest built;
                string goodName;
                if (FC_IngredientFallbackOn()
                    && FC_TryBuildIngredientRequest(
                            state.recipes,
                            storage,
                            __instance.EntranceCenter,
                            __0,
                            __instance.Id,
                            recipe => __instance.ReachedLimit(recipe),
                            out built,
                            out goodName))
                {
                    __result = built;
                    FC_LogThrottled("ing-haul:" + goodName, 5f);
                    return;
                }

                GoodRequest standInRequest;
                if (FC_TryBuildStandInRequest(
                        state.recipes,
                        storage,
                        __instance.EntranceCenter,
                        __0,
                        __instance.Id,
                        recipe => __instance.ReachedLimit(recipe),
                        out standInRequest))
                {
                    __result = standInRequest;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(BlightPost), "HasAnyIngredientFrom")]
        [HarmonyPostfix]
        private static void FC_BlightPost_HasAnyIngredientFrom_Postfix(BlightPost __instance, IngredientState[] __0, ref bool __result)
        {
            // Same as the workshop HasAnyIngredientFrom postfix, reading the blight post's
            // ingredient storage.
            try
            {
                if (__result)
                {
                    return;
                }
                if (!FC_IngredientFallbackOn())
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                BlightPostState state = __instance.state;
                if (state == null || __0 == null)
                {
                    return;
                }
                GoodsCollection storage = state.ingredientsStorage;
                if (storage == null)
                {
                    return;
                }

                if (FC_SetCovered(__0, storage, false))
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        [HarmonyPatch(typeof(BlightPost), "GetIngredientFromSet")]
        [HarmonyPrefix]
        private static bool FC_BlightPost_GetIngredientFromSet_Prefix(BlightPost __instance, WorkshopRecipeState __0, int __1, ref Good __result)
        {
            // Mirrors the workshop GetIngredientFromSet prefix step by step; only the log key
            // prefix differs.
            try
            {
                if (!FC_IngredientFallbackOn())
                {
                    return true;
                }
                if (__instance == null || __0 == null)
                {
                    return true;
                }

                BlightPostState state = __instance.state;
                if (state == null)
                {
                    return true;
                }
                GoodsCollection storage = state.ingredientsStorage;
                if (storage == null)
                {
                    return true;
                }

                IngredientState[][] sets = __0.ingredients;
                if (sets == null || __1 < 0 || __1 >= sets.Length)
                {
                    return true;
                }

                IngredientState[] set = sets[__1];
                if (set == null || set.Length == 0)
                {
                    return true;
                }

                // As in the workshop version, a throwing lookup leaves lastPicked at 0.
                int lastPicked = 0;
                try
                {
                    lastPicked = __instance.GetLastPickedIngredientFor(__0, __1);
                }
                catch
                {
                    lastPicked = 0;
                }

                // A match from the call with true keeps the game's choice; the call with false
                // supplies the substitute.
                if (FC_FindInSet(set, lastPicked, storage, true) != null)
                {
                    return true;
                }

                IngredientState substitute = FC_FindInSet(set, lastPicked, storage, false);
                if (substitute == null)
                {
                    return true;
                }

                __result = substitute.good;
                FC_LogThrottled("ing-sw-bp:" + __0.model + ":" + __1, 5f);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
