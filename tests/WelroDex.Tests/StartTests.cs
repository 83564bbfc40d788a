/*
 * Tests the plug-in's start-of-game behaviour: custom cornerstones applied once per save, villager
 * losses they block, warehouse top-up, start hostility, building flags, the one-time audit log,
 * and how a corrupt modded save is handled. Most tests build a fresh state with NewGame, run one
 * or more patched StartGame calls, then read the static Serviceable services and the plug-in's
 * private fields through Traverse. MainController.Instance.Settings is shared process-wide, so
 * every test that swaps it puts the old value back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using ATS_API.SaveLoading;
using BepInEx.Logging;
using Eremite.Buildings;
using Eremite.Characters.Villagers;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.SaveSupport;
using Eremite.Model.State;
using Eremite.Services;
using Eremite.View.HUD.Construction;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Both properties read the plug-in's private static models on each access, so the tests
        /// check the very instances the plug-in applies.
        /// </summary>
        static HookedEffectModel Worship => Traverse.Create<Plugin>().Field("_fcWorshipModel").GetValue<HookedEffectModel>();
        static HookedEffectModel Protection => Traverse.Create<Plugin>().Field("_fcProtectionModel").GetValue<HookedEffectModel>();

        /// <summary>
        /// Each call makes a new GameController on a new GameObject, so a second call acts as a
        /// second start of the same save.
        /// </summary>
        static void StartGame() => new GameObject("GameController").AddComponent<GameController>().StartGame();

        /// <summary>
        /// Counts the active hooked effects whose model name matches; the once-per-save tests
        /// expect 1 after two starts, and 0 for a skipped cornerstone.
        /// </summary>
        static int Applied(string name) => Serviceable.StateService.HookedEffects.activeEffects.Count(s => s.model == name);

        // A game state with the warehouse, hostility and settings that StartGame reads; the settings go back afterwards.
        static Settings NewGame(Action<Settings> start)
        {
            // The old settings are kept so that the finally below restores them even when an
            // assertion inside start throws.
            var old = MainController.Instance.Settings;
            var settings = Game.Model<Settings>("Start Settings");
            // New state, hostility and storage services give each test an empty state, zero
            // hostility and an empty main warehouse.
            Serviceable.StateService = new StateService();
            Serviceable.HostilityService = new HostilityService();
            Serviceable.StorageService = new StorageService { Main = new GameObject("Main Warehouse").AddComponent<Storage>() };
            MainController.Instance.Settings = settings;
            try { start(settings); }
            finally { MainController.Instance.Settings = old; }
            // Returned after the restore, so callers can still check the flags on the models these
            // settings held.
            return settings;
        }

        // J2: both cornerstones (Legendary, texts, icons from Assets/) are applied by the first StartGame of a save and not
        // by the next one, and then a death does not happen.
        [Fact]
        public void StartGameAppliesTheCustomCornerstonesOncePerSave()
        {
            Game.Load();
            NewGame(_ =>
            {
                StartGame();
                // The second start must change nothing: the counts below stay at 1.
                StartGame();
                foreach (var model in new[] { Worship, Protection })
                {
                    Assert.Equal(1, Applied(model.name));
                    Assert.True(Plugin.FC_IsAlreadyApplied(model.name));
                    Assert.Equal(EffectRarity.Legendary, model.rarity);
                    // The icon path must point into the Assets folder beside the plug-in's own
                    // assembly.
                    Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets"), Path.GetDirectoryName(model.iconPath));
                    Assert.NotNull(model.icon);
                }
                // The English display text is checked word for word; for Protection's description
                // only the presence of a Simplified Chinese entry is checked.
                Assert.Equal("WelroDex's Fervent Worship", Eremite.MB.Texts[(SystemLanguage.English, Worship.displayName.key)]);
                Assert.True(Eremite.MB.Texts.ContainsKey((SystemLanguage.ChineseSimplified, Protection.description.key)));
                // With Protection active after StartGame, this death must be blocked and the
                // villager must stay alive.
                var villager = new GameObject("Villager").AddComponent<Villager>();
                villager.Die(VillagerLossType.Death, "starved");
                Assert.False(villager.IsDead);
            });
        }

        // J2: a save that already holds the cornerstone as a perk or as a queued hooked effect gets it not again.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StartGameSkipsACornerstoneTheSaveAlreadyHolds(bool asPerk)
        {
            Game.Load();
            NewGame(_ =>
            {
                var state = Serviceable.StateService;
                // asPerk true puts Worship among the perks, false queues it in toAdd; either way
                // StartGame must skip Worship and still apply Protection.
                if (asPerk) state.Effects.perks[Worship.name] = new PerkState { name = Worship.name, stacks = 1 };
                else state.HookedEffects.toAdd.Add(new HookedEffectState { model = Worship.name });
                StartGame();
                Assert.Equal(0, Applied(Worship.name));
                Assert.Equal(1, Applied(Protection.name));
            });
        }

        // J2: with the save's cornerstones refreshed, Worship blocks only a leave and Protection only a death, through Die
        // and DieAsync alike; every other loss, and both without the cornerstones, go through.
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void OnlyTheActiveCornerstoneBlocksItsLoss(bool worship, bool protection)
        {
            Game.Load();
            Serviceable.StateService = new StateService();
            // The effects are put straight into activeEffects, bypassing StartGame, so
            // SyncCustomCornerstoneFlags must refresh the plug-in's flags before Die is tried.
            if (worship) Serviceable.StateService.HookedEffects.activeEffects.Add(new HookedEffectState { model = Worship.name });
            if (protection) Serviceable.StateService.HookedEffects.activeEffects.Add(new HookedEffectState { model = Protection.name });
            Plugin.SyncCustomCornerstoneFlags();
            foreach (var loss in new[] { VillagerLossType.Death, VillagerLossType.Leave, VillagerLossType.Event })
            {
                // Worked case (true, false): Leave is blocked, while Death and Event kill; Event
                // is never blocked.
                bool blocked = loss == VillagerLossType.Death ? protection : loss == VillagerLossType.Leave && worship;
                // A new pair per loss type keeps one loss from carrying over to the next; a goes
                // through Die and b through DieAsync.
                var a = new GameObject("Villager").AddComponent<Villager>();
                var b = new GameObject("Villager").AddComponent<Villager>();
                a.Die(loss, "reason");
                b.DieAsync(loss, "reason");
                Assert.Equal(!blocked, a.IsDead);
                Assert.Equal(!blocked, b.IsDead);
            }
        }

        // J3: StartGame applies the starting cornerstones the settings hold (not one already applied, not again), tops up
        // the goods already in the main warehouse, adds the start hostility each time, sets the building flags and logs
        // one audit block whose name check names what is missing.
        [Fact]
        public void StartGameSetsUpTheGameAndAuditsOnce()
        {
            Game.Load();
            // Resetting the private _auditLogged flag lets the audit log here even if an earlier
            // test already logged it; lines is counted first so only new lines are searched.
            Traverse.Create<Plugin>().Field("_auditLogged").SetValue(false);
            int lines = ManualLogSource.Lines.Count;
            var settings = NewGame(s =>
            {
                // Only Accidental Barrels is expected as a new perk: Amber for Wood is already
                // held at one stack, and Other Effect must not become a perk.
                s.effects = new[] { Game.Model<EffectModel>("Accidental Barrels"), Game.Model<EffectModel>("Amber for Wood"), Game.Model<EffectModel>("Other Effect") };
                s.Buildings = new BuildingModel[] { Game.Model<RainCatcherModel>("Rain Catcher"), Game.Model<TradingPostModel>("Trading Post"), Game.Model<InstitutionModel>("Holy Temple") };
                Serviceable.StateService.Effects.perks["Amber for Wood"] = new PerkState { name = "Amber for Wood", stacks = 1 };
                var goods = Serviceable.StorageService.Main.Goods;
                // After two starts Wood goes from 40 to 200 and Amber stays at 350; no goods
                // beyond these two may appear.
                goods.Add("[Mat Raw] Wood", 40);
                goods.Add("[Valuable] Amber", 350);
                StartGame();
                StartGame();
            });
            var perks = Serviceable.StateService.Effects.perks;
            Assert.Equal(new[] { "Accidental Barrels", "Amber for Wood" }, perks.Keys.OrderBy(k => k));
            Assert.All(perks.Values, p => Assert.Equal(1, p.stacks));
            var warehouse = Serviceable.StorageService.Main.Goods.goods;
            Assert.Equal(new[] { ("[Mat Raw] Wood", 200), ("[Valuable] Amber", 350) }, warehouse.Select(g => (g.Key, g.Value)).OrderBy(g => g.Key));
            // Start hostility is added on every start, so two starts give twice the configured
            // value.
            Assert.Equal(2 * FCConfig.StartHostility.Value, Serviceable.HostilityService.effectHostility);
            Assert.True(settings.Buildings[0].repeatable);
            Assert.True(settings.Buildings[1].movable);
            var audits = ManualLogSource.Lines.Skip(lines).Where(l => l.Contains("FC AUDIT")).ToList();
            Assert.Single(audits);
            // The name check lists six missing names, with one of the seven found.
            Assert.Contains("nameChecks: 1/7 present; MISSING=Biome Grass Spawner, Homestead, Primitive Forager's Camp, Primitive Herbalist's Camp, Primitive Trapper's Camp, Primitive Fishing Hut", audits[0]);
        }

        // J18: BuildingsPanel.Start makes rain catchers repeatable and trading posts movable, leaves other models alone
        // and logs once, only when a flag changed.
        [Fact]
        public void BuildingsPanelStartSetsTheFlagsAndLogsOnlyAChange()
        {
            Game.Load();
            Serviceable.ConstructionService = new ConstructionService();
            var old = MainController.Instance.Settings;
            var settings = MainController.Instance.Settings = Game.Model<Settings>("Panel Settings");
            // Already repeatable, so it counts as no change: the log must report 1 rain catcher,
            // not 2.
            var done = Game.Model<RainCatcherModel>("Large Rain Catcher");
            done.repeatable = true;
            settings.Buildings = new BuildingModel[] { Game.Model<RainCatcherModel>("Rain Catcher"), done, Game.Model<TradingPostModel>("Trading Post"), Game.Model<CampModel>("Woodcutters Camp") };
            int lines = ManualLogSource.Lines.Count;
            try
            {
                // Start is private and is invoked by reflection; the second panel finds the flags
                // already set, so only one "building flags" line is expected.
                var start = AccessTools.Method(typeof(BuildingsPanel), "Start");
                start.Invoke(new GameObject("Buildings Panel").AddComponent<BuildingsPanel>(), null);
                start.Invoke(new GameObject("Buildings Panel").AddComponent<BuildingsPanel>(), null);
            }
            finally { MainController.Instance.Settings = old; }
            Assert.True(settings.Buildings[0].repeatable);
            Assert.True(settings.Buildings[2].movable);
            // Woodcutters Camp gets neither flag, and the rain catcher is not made movable.
            Assert.False(settings.Buildings[3].repeatable || settings.Buildings[3].movable || settings.Buildings[0].movable);
            var logged = Assert.Single(ManualLogSource.Lines.Skip(lines), l => l.Contains("building flags"));
            Assert.Contains("1 rain catcher(s) repeatable, 1 trading post(s) movable", logged);
        }

        // J24: a corrupt modded save asks for no decision: the wait is skipped and the decision is the enum's first value.
        [Fact]
        public void ACorruptModdedSaveTakesTheFirstDecisionWithoutWaiting()
        {
            Game.Load();
            var task = ModdedSaveManagerService.CreateSaveCorruptionTask("Settlement", "modded data unreadable");
            // The decision is preset to Cancel, so the assertion below shows that WaitForDecision
            // overwrote it instead of leaving it.
            task.decision = SaveCorruptionDecision.Cancel;
            Assert.Null(ModdedSaveManagerService.WaitForDecision(task));
            Assert.Equal(Enum.GetValues<SaveCorruptionDecision>()[0], task.decision);
        }

        // J24: without the save manager and task types the plug-in still loads (patching none of them), and the decision
        // is found on the task's own type.
        [Fact]
        public void WithoutTheSaveTypesThePluginStillLoads()
        {
            Game.Load();
            var waitForDecision = AccessTools.Method(typeof(ModdedSaveManagerService), "WaitForDecision");
            // A separate Harmony instance prefixes AccessTools.TypeByName with Hidden, so the
            // plug-in created below cannot find the save types while it loads.
            var hide = new Harmony("welrodex-tests-hide-save-types");
            hide.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName)), prefix: new HarmonyMethod(typeof(StartTests), nameof(Hidden)));
            int lines = ManualLogSource.Lines.Count;
            try
            {
                var plugin = new GameObject("BepInEx without the API").AddComponent<Plugin>();
                var harmony = Traverse.Create(plugin).Field("harmony").GetValue<Harmony>();
                // Undoes every patch the new plug-in made so none stack with those of the plug-in
                // from Game.Load; the single remaining prefix on WaitForDecision is checked below.
                foreach (var m in Harmony.GetAllPatchedMethods().ToList()) harmony.Unpatch(m, HarmonyPatchType.All, harmony.Id);
                Assert.Same(plugin, Plugin.Instance);
                Assert.Contains(ManualLogSource.Lines.Skip(lines), l => l.Contains("Plugin WelroDex is loaded!"));
                Assert.Single(Harmony.GetPatchInfo(waitForDecision).Prefixes);

                // With the cached field cleared, the decision must be found on
                // SaveCorruptionTask's own type, which here gives Continue.
                Traverse.Create(typeof(ApiSaveCompat)).Field("_decisionField").SetValue(null);
                var task = new SaveCorruptionTask { decision = SaveCorruptionDecision.Cancel };
                Assert.Null(ModdedSaveManagerService.WaitForDecision(task));
                Assert.Equal(SaveCorruptionDecision.Continue, task.decision);
            }
            finally { hide.UnpatchAll(hide.Id); Plugin.Instance = Game.Load(); }
        }

        /// <summary>
        /// Returning true lets TypeByName run for every other name; for the two save types it sets
        /// the result to null and returns false, skipping the original, so the lookup yields null.
        /// </summary>
        static bool Hidden(string name, ref Type __result)
        {
            if (name != "ATS_API.SaveLoading.ModdedSaveManagerService" && name != "Eremite.Model.SaveSupport.SaveCorruptionTask") return true;
            __result = null;
            return false;
        }
    }
}
