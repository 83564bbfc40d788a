/*
 * Checks the plug-in load: its instance and log line, that every Harmony patch it declares is
 * applied, the content it registers, and the written config file. A second Plugin then reads an
 * edited file. Its own patches are removed afterwards, and the shared instance and setting value
 * are put back.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    public class LoadTests
    {
        // J1: the first load writes every entry with its default and description, and the value edited
        // in the file is the one the next load uses.
        [Fact]
        public void LoadWritesEverySettingAndTheNextLoadReadsTheEditedFile()
        {
            var plugin = Game.Load();
            Assert.Same(plugin, Plugin.Instance);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Plugin WelroDex is loaded!"));
            // Every patch method in use, collected from the prefixes and postfixes of all patched
            // methods.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes)).Select(p => p.PatchMethod).ToHashSet();
            // The patch methods are the private static methods on Plugin that carry a HarmonyPatch
            // attribute, and each of them must be in use.
            var patches = typeof(Plugin).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.NotEmpty(patches);
            Assert.All(patches, m => Assert.Contains(m, applied));
            Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(ATS_API.SaveLoading.ModdedSaveManagerService), "WaitForDecision")).Prefixes.Any());
            Assert.NotNull(Game.Settings.GetEffect(Traverse.Create<Plugin>().Field("_fcWorshipEffectName").GetValue<string>()));
            Assert.NotNull(Game.Settings.GetEffect(Traverse.Create<Plugin>().Field("_fcProtectionEffectName").GetValue<string>()));
            Assert.NotNull(Game.Settings.GetBuilding(Plugin._fcTownHallName));

            string path = Path.Combine(Game.ConfigFolder, "WelroDex.cfg");
            string text = File.ReadAllText(path);
            var entries = typeof(FCConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
            Assert.True(entries.Count >= 30);
            foreach (var e in entries)
            {
                // A section runs from its header to the next line that starts with '[', or to the
                // end of the file.
                int at = text.IndexOf("[" + e.Definition.Section + "]"), end = text.IndexOf("\n[", at + 1);
                Assert.True(at >= 0);
                string section = end < 0 ? text[at..] : text[at..end];
                Assert.Contains(e.Definition.Key + " = " + ConfigText(e.DefaultValue), section);
                // Only the first line of the description is searched for, so a description with
                // several lines still matches.
                Assert.Contains(e.Description.Description.Split('\n')[0], section);
            }

            var key = FCConfig.HouseCapacityMultiplier.Definition.Key;
            // Only this key's default line changes to 3, so reading 3 on the next load proves the
            // file is read.
            File.WriteAllText(path, text.Replace(key + " = " + ConfigText(FCConfig.HouseCapacityMultiplier.DefaultValue), key + " = 3"));
            // A second component loads the plug-in again and applies its patches through its own
            // Harmony instance.
            var next = new GameObject("BepInEx again").AddComponent<Plugin>();
            var second = Traverse.Create(next).Field("harmony").GetValue<Harmony>();
            // Only the second load's own patches go: UnpatchAll would drop the first load's too (they share the patch methods).
            foreach (var m in Harmony.GetAllPatchedMethods().ToList()) second.Unpatch(m, HarmonyPatchType.All, second.Id);
            Assert.Equal(3, FCConfig.HouseCapacityMultiplier.Value);
            // The value and Plugin.Instance are put back so that later tests see the first load.
            FCConfig.HouseCapacityMultiplier.Value = (int)FCConfig.HouseCapacityMultiplier.DefaultValue;
            Plugin.Instance = plugin;
        }

        /// <summary>
        /// Bools are written in lower case and numbers in the invariant culture, so a value like
        /// 1.5 is compared with a dot, as it stands in the file.
        /// </summary>
        static string ConfigText(object value) => value is bool b ? (b ? "true" : "false") : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
