using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace WelroDex;

/// <summary>
/// Patches the modding API's save manager, found by type name, so the mod still loads when that API
/// is absent.
/// </summary>
internal static class ApiSaveCompat
{
    private const string SaveManagerType = "ATS_API.SaveLoading.ModdedSaveManagerService";
    private const string CorruptionTaskType = "Eremite.Model.SaveSupport.SaveCorruptionTask";

    internal static void Install(Harmony harmony)
    {
        // Any failure while patching is swallowed so the plugin keeps loading.
        try
        {
            Type saveManager = AccessTools.TypeByName(SaveManagerType);
            // A null type means the API is not loaded, so nothing is patched.
            if (saveManager == null)
            {
                return;
            }

            MethodInfo create = AccessTools.Method(saveManager, "CreateSaveCorruptionTask");
            if (create != null)
            {
                harmony.Patch(create,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ApiSaveCompat), nameof(LogCorruptionTask))));
            }

            MethodInfo wait = AccessTools.Method(saveManager, "WaitForDecision");
            if (wait != null)
            {
                harmony.Patch(wait,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ApiSaveCompat), nameof(SkipDecisionPopup))));
            }
        }
        catch (Exception)
        {
        }
    }

    private static void LogCorruptionTask(string __0, string __1)
    {
        try
        {
        }
        catch { }
    }

    private static FieldInfo _decisionField;

    /// <summary>
    /// This is a Harmony prefix. Returning false skips WaitForDecision, and returning true lets it
    /// run and show the prompt. The parameter must keep the name task, since Harmony binds prefix
    /// arguments by name.
    /// </summary>
    private static bool SkipDecisionPopup(object task)
    {
        try
        {
            if (task != null)
            {
                // The field is looked up once and cached. The named task type is tried first, then
                // the runtime type of the argument.
                if (_decisionField == null)
                {
                    Type listenerType = AccessTools.TypeByName(CorruptionTaskType) ?? task.GetType();
                    _decisionField = AccessTools.Field(listenerType, "decision");
                }
                if (_decisionField != null)
                {
                    // Writes the decision enum member whose underlying value is 0 before skipping
                    // the original.
                    _decisionField.SetValue(task, Enum.ToObject(_decisionField.FieldType, 0));
                }
                else
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
            return true;
        }
        return false;
    }
}
