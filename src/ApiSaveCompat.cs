using System;
using System.Reflection;
using HarmonyLib;

namespace WelroDex;

/// <summary>
/// Compatibility patches for ATS_API.SaveLoading.ModdedSaveManagerService when a save is corrupt.
/// CreateSaveCorruptionTask gets an empty prefix; WaitForDecision is skipped and the
/// corruption task's decision field is set directly instead of waiting on a popup.
/// Patches the modding API's save manager, found by type name, so the mod still loads when that API
/// is absent.
/// </summary>
internal static class ApiSaveCompat
{
    private const string SaveManagerType = "ATS_API.SaveLoading.ModdedSaveManagerService";
    private const string CorruptionTaskType = "Eremite.Model.SaveSupport.SaveCorruptionTask";

    private static FieldInfo _decisionField;

    /// <summary>
    /// Patches apply only when the ATS_API type resolves; otherwise nothing is patched. Any
    /// exception is swallowed so plugin loading continues.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // Any failure while patching is swallowed so the plugin keeps loading.
        try
        {
            Type save = AccessTools.TypeByName(SaveManagerType);
            // A null type means the API is not loaded, so nothing is patched.
            if (save is null) return;

            var createTask = AccessTools.Method(save, "CreateSaveCorruptionTask");
            if (createTask != null)
                harmony.Patch(createTask,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ApiSaveCompat), nameof(LogCorruptionTask))));

            var waitForDecision = AccessTools.Method(save, "WaitForDecision");
            if (waitForDecision != null)
                harmony.Patch(waitForDecision,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ApiSaveCompat), nameof(SkipDecisionPopup))));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Harmony fills __0 and __1 with the original's first two arguments by position. A void prefix
    /// always lets the original run.
    /// </summary>
    private static void LogCorruptionTask(string __0, string __1) { try { } catch {} }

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
