using System;
using System.Reflection;
using HarmonyLib;

namespace WelroDex;

/// <summary>
/// Compatibility patches for ATS_API.SaveLoading.ModdedSaveManagerService when a save is corrupt.
/// CreateSaveCorruptionTask gets an empty prefix; WaitForDecision is skipped and the
/// corruption task's decision field is set directly instead of waiting on a popup.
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
        try
        {
            Type save = AccessTools.TypeByName(SaveManagerType);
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

    /// <summary>Set the task's decision to the enum's zero value without waiting for ATS_API's popup.</summary>
    private static bool SkipDecisionPopup(object task)
    {
        try
        {
            if (task is null) return false;
            // The field is cached after the first successful lookup. If the named type cannot be
            // resolved, the task's runtime type is used instead.
            _decisionField ??= AccessTools.Field(AccessTools.TypeByName(CorruptionTaskType) ?? task.GetType(), "decision");
            // Returning true lets WaitForDecision run normally.
            if (_decisionField is null) return true;
            // Enum.ToObject throws if the field is not an enum; the catch then returns true.
            _decisionField.SetValue(task, Enum.ToObject(_decisionField.FieldType, 0));
            // Returning false skips WaitForDecision.
            return false;
        }
        catch (Exception) { return true; }
    }
}
