/*
 * Holds the plugin's shared static state, its logging and diagnostic helpers, a once-per-session
 * startup audit, and a postfix that makes rain catchers repeatable and trading posts movable on
 * the shared building models. It also holds the Super Copy path, which runs in two halves.
 * FC_CaptureCopyTemplate snapshots a source building's recipes, upgrades and worker slots into an
 * FC_CopyTemplate, adds it to FC_CopyTemplates and arms it. FC_TakeCopyTemplate hands that
 * template out only for the same model name inside the arm window, and the apply and robot-spawn
 * helpers write it onto the new building, charging Parts only after an automaton is in the world.
 */
using BepInEx;
using Eremite;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.View.HUD.Construction;
using Eremite.View.Menu.Pick;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
namespace WelroDex
{
    [BepInPlugin("WelroDex", "WelroDex", "1.1.1")]
    [BepInDependency("API", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        // Verbose file logging for diagnostics (DEBUG builds only). Compiled out in Release.
        const string LayoutLogPath = @"C:\Users\ExampleUser\Doubao\chats\2026-11-07\new-chat\fc_diag.txt";
        /// <summary>
        /// Once-per-session guard for DumpNativePanelOnce; nothing in this code resets it.
        /// </summary>
        static bool _fcNativePanelDumped;

        /// <summary>
        /// The single armed Super Copy template. It is held here apart from FC_CopyTemplates, so
        /// pruning that list does not disarm it.
        /// </summary>
        static FC_CopyTemplate FC_ArmedTemplate;
        /// <summary>
        /// Arm time, kept separate from the template's own capture time: FC_TakeCopyTemplate resets
        /// it on every successful take, so the arm window slides.
        /// </summary>
        static float FC_ArmedAt;
        /// <summary>
        /// Seconds a template stays in FC_CopyTemplates, measured from its capture time by
        /// FC_PruneCopyTemplates.
        /// </summary>
        const float FC_CopyTemplateLifetime = 30f;
        /// <summary>
        /// Seconds allowed between arming (or the last take) and the next take. Example: captured
        /// at 0 s and taken at 100 s, the template stays usable until 220 s.
        /// </summary>
        const float FC_CopyTemplateArmLifetime = 120f;
        static Eremite.Buildings.BuildingModel[] _coverageScaledFor;
        static bool _coverageApplied;
        static System.Reflection.FieldInfo _brainStackField;
        // stable mod-owned names
        internal const string FC_WorshipBuilderName = "WelroDex Fervent Worship";
        internal const string FC_ProtectionBuilderName = "WelroDex Divine Protection";
        static string _fcWorshipEffectName;
        static string _fcProtectionEffectName;
        static Eremite.Model.Effects.HookedEffectModel _fcWorshipModel;
        static Eremite.Model.Effects.HookedEffectModel _fcProtectionModel;
        static bool _fcCornerstonesRegistered;
        static bool _fcCornerstonesFailed;
        // True only if the save genuinely has the corresponding perk ACTIVE
        // (refreshed at each GameController.StartGame).
        static bool _fcWorshipActive;
        static bool _fcProtectionActive;
        static bool _prepPointsSettingsMissingLogged;
        static bool _prepPointsDiagnosed;
        const string PathGameContentServiceIsUnlocked = "IsUnlocked";
        static bool _advancedSkipLogged;
        static bool _metaCampsCleaned;
        // ---------- Radial slot layout ----------
        const float SlotRadius = 125f;
        // ---------- Yearly progress suppression ----------
        static bool _suppressCycleYears;
        // ---------- Drag placing of fertile soil spawners ----------
        // While a spawner drag request is active, any empty field is a valid tile.
        static Eremite.Buildings.SpawnerModel ActiveDragSpawner;
        // Max tiles spawned in ONE drag (safety valve).
        const int DragPlacingMaxTilesPerDrag = 400;
        const bool VerboseSpawnerDragDiagnostics = true;
        static bool _steamDlcVerifyFailed;
        // -----------------------------------------------------------------
        // Town Hall (institution building). Build cost is in Wood; each recruit
        // costs Amber and brings ONE villager of ANY race (chosen from a popup).
        // -----------------------------------------------------------------
        internal const string FC_TownHallBuilderName = "WelroDex Town Hall";
        internal const string FC_TownHallCurrency = "[Valuable] Amber";
        internal const string FC_TownHallCostGood = "[Mat Raw] Wood";
        internal const int FC_TownHallPrice = 2;
        const string FC_LookTemplateName = "Holy Temple";
        internal static ATS_API.Buildings.InstitutionBuildingBuilder _fcTownHallBuilder;
        internal static string _fcTownHallName;
        static bool _fcTownHallRegistered;
        static bool _fcTownHallFailed;
        static bool _fcTownHallPoolDone;
        static Eremite.Services.GameContentService _fcContentSvc;
        static bool _fcLookApplied;
        public static Plugin Instance;
        private Harmony harmony;

        // Logging helpers used by external mod-compat fixes
        internal static void LogInfo(string msg)
        {
            // Swallows any logging exception and does nothing while Instance or its Logger is
            // null, so a caller inside a patch never fails because of logging.
            try { Instance?.Logger?.LogInfo(msg); } catch { }
        }

        internal static void LogError(string msg)
        {
            // Same guarded pattern as LogInfo, sent to the error channel.
            try { Instance?.Logger?.LogError(msg); } catch { }
        }

        /// <summary>
        /// Conditional("DEBUG") removes every call, including its argument evaluation, from
        /// non-DEBUG builds.
        /// Every call is removed in Release builds, including the string building done in the
        /// argument.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void FileLog(string msg)
        {
            // Debug-only: appends to the diagnostic file and mirrors the line to the BepInEx log.
            try
            {
                // Creates the diagnostic directory on first use; any I/O failure is swallowed so
                // the mirrored log line below is still attempted.
                string dir = Path.GetDirectoryName(LayoutLogPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(LayoutLogPath, msg + "\n");
            }
            catch { }
            // The mirror has its own try, so the line reaches the BepInEx log even when the file
            // append failed.
            try { Instance?.Logger?.LogInfo("[DIAG] " + msg); } catch { }
        }

        // ---------- Native building panel diagnostic ----------
        // Dumps the UI hierarchy, sprites and button components of the first
        // native building panel that is set up.
        // DIAGNOSTIC: dump a native panel's UI hierarchy ONCE. Walks from the given root down
        // to every leaf: GameObject name, Image sprite, TextMeshPro text, Button, ScrollRect.
        internal static void DumpNativePanelOnce(UnityEngine.Transform root)
        {
            // A null root returns without using up the flag, but any non-null root uses it up,
            // even if the walk then throws.
            if (_fcNativePanelDumped || root == null) return;
            _fcNativePanelDumped = true;
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("==== NATIVE PANEL DUMP (TownHall reference) ====");
                // In non-DEBUG builds the walk itself still runs; only the FileLog call and its
                // argument are removed.
                WalkUI(root, 0, sb);
                FileLog(sb.ToString());
            }
            catch (Exception) { }
        }

        static void WalkUI(UnityEngine.Transform t, int depth, System.Text.StringBuilder sb)
        {
            // Recursion stops below depth 5, giving six levels counted from the root, or once the
            // buffer passes 150,000 characters.
            // Depth stops at 5 and output at about 150000 characters, so a deep or wide panel
            // cannot produce an unbounded log entry.
            if (t == null || depth > 5 || sb.Length > 150000) return;
            try
            {
                // Two spaces of indentation per level keep the nesting readable in the flat log.
                sb.Append(' ', depth * 2).Append('[').Append(t.gameObject.name).Append(']');
                if (!t.gameObject.activeSelf) sb.Append(" inactive");
                var img = t.GetComponent<UnityEngine.UI.Image>();
                // Records sprite name, image type and colour so a native panel's look can be
                // matched by name later.
                if (img != null) sb.Append(" img(spr=").Append(img.sprite != null ? img.sprite.name : "null").Append(", type=").Append(img.type).Append(", c=").Append(img.color).Append(')');
                var txt = t.GetComponent<TMPro.TMP_Text>();
                // Newlines inside the text are escaped so each node stays on one output line.
                if (txt != null) sb.Append(" tmp(\"").Append((txt.text ?? "").Replace("\n", "\\n")).Append("\" font=").Append(txt.font != null ? txt.font.name : "null").Append(" size=").Append(txt.fontSize).Append(" c=").Append(txt.color).Append(')');
                if (t.GetComponent<UnityEngine.UI.Button>() != null) sb.Append(" <BUTTON>");
                if (t.GetComponent<UnityEngine.UI.ScrollRect>() != null) sb.Append(" <SCROLL>");
                sb.AppendLine();
                // Each child call has its own try, so a node that throws loses only its own
                // subtree while its siblings are still listed. The length limit is checked before
                // a node is written, so the buffer can end slightly above 150,000 characters.
                for (int i = 0; i < t.childCount; i++) WalkUI(t.GetChild(i), depth + 1, sb);
            }
            catch { }
        }

        // ---------- Image diagnostic ----------
        static void DumpImages(UnityEngine.GameObject go, string tag)
{
    try
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("IMAGES[" + tag + "] go=" + go.name);
        // Passing true includes images on inactive objects, which the act= field then marks.
        foreach (var img in go.GetComponentsInChildren<UnityEngine.UI.Image>(true))
        {
            // All images go on one line separated by " |", so a single FileLog call carries the
            // whole dump.
            sb.Append(" |[" + img.gameObject.name + " spr=" + (img.sprite != null ? img.sprite.name : "") + " act=" + img.gameObject.activeSelf + " mat=" + (img.material != null) + "]");
        }
        FileLog(sb.ToString());
    }
    catch (Exception) { }
}

// Dump the rect tree of the pick screen (position, height and world Y of each node).
static void DumpTree(BuildingsPickScreen __instance, string tag)
{
    try
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("TREE[" + tag + "] root=" + __instance.name);
        // The cast yields null when the root has no RectTransform, and DumpNode then writes
        // nothing.
        DumpNode(sb, __instance.transform as UnityEngine.RectTransform, 0, 3);
        FileLog(sb.ToString());
    }
    catch (Exception) { }
}

static void DumpNode(System.Text.StringBuilder sb, UnityEngine.RectTransform rt, int depth, int maxDepth)
{
    // DumpTree passes maxDepth 3, so levels 0 to 3 are written.
    // maxDepth counts from the screen root; DumpTree passes 3, so only four levels are
    // listed.
    if (rt == null || depth > maxDepth) return;
    // Values are rounded to whole units by F0; depth is shown as leading dots because the whole
    // tree sits on one line.
    sb.Append(" |" + new string('.', depth) + "[" + rt.name + " apY=" + rt.anchoredPosition.y.ToString("F0") + " h=" + rt.rect.height.ToString("F0") + " worldY=" + rt.position.y.ToString("F0") + "]");
    // A child without a RectTransform becomes null in the cast and ends that branch silently.
    foreach (UnityEngine.Transform child in rt) DumpNode(sb, child as UnityEngine.RectTransform, depth + 1, maxDepth);
}


    // ---------------------------------------------------------------------
    // Startup self-audit (consolidated log block). One grep-friendly line saying
    // what each feature actually did. Emits once per session. Content-state
    // counts are best-effort (-1 means the state was not available).
    static bool _auditLogged;

    /// <summary>
    /// Builds one multi-line summary and writes it through LogInfo. _auditLogged is set on success
    /// and on failure, so the audit runs at most once per session. Each section has its own try, so
    /// a failing lookup leaves -1 or an ERR note instead of losing the whole block.
    /// </summary>
    static void RunStartupAudit(string @where)
    {
        if (_auditLogged) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("FC AUDIT (").Append(@where).Append(")\n");

            // Settings-side flag verification
            var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
            // -1 separates "settings not loaded" from an empty building list.
            int bCount = (settings != null && settings.Buildings != null) ? settings.Buildings.Length : -1;
            sb.Append("  models: Settings.Buildings=").Append(bCount);

            // Verify rain catchers + trading post flags
            int hearthModels = 0, campModels = 0, rainCatchers = 0, rainOk = 0,
                tpostOk = 0, tpostCount = 0, autoUnlockCand = 0;
            if (settings != null && settings.Buildings != null)
            {
                foreach (var bm in settings.Buildings)
                {
                    if (bm == null) continue;
                    if (bm is Eremite.Buildings.HearthModel) hearthModels++;
                    else if (bm is Eremite.Buildings.CampModel) campModels++;
                    // rainOk/rainCatchers shows how many rain catcher models already carry the
                    // repeatable flag; trading posts and movable follow the same pattern.
                    if (bm is Eremite.Buildings.RainCatcherModel) { rainCatchers++; if (bm.repeatable) rainOk++; }
                    if (bm is Eremite.Buildings.TradingPostModel) { tpostCount++; if (bm.movable) tpostOk++; }
                    // Candidates are only counted here; the audit changes no model.
                    if (IsAutoUnlockCandidate(bm)) autoUnlockCand++;
                }
            }
            sb.Append(" hearthModels=").Append(hearthModels)
              .Append(" campModels=").Append(campModels)
              .Append(" rainCatchers=").Append(rainOk).Append("/").Append(rainCatchers)
              .Append(" tradingPostsMovable=").Append(tpostOk).Append("/").Append(tpostCount)
              .Append(" autoUnlockCandidates=").Append(autoUnlockCand);

            // Current patched values
            float prep = -1f;
            try { if (settings != null && settings.embarkConfig != null) prep = settings.embarkConfig.preparationPoints; } catch { }

            float hearthRange = -1f, campMaxDist = -1f;
            // settings is not null-checked here; if it or its Buildings is null the loop throws,
            // the catch runs, and both values stay -1.
            try
            {
                foreach (var bm in settings.Buildings)
                {
                    // Only the first hearth and the first camp found are sampled; once a value is
                    // set, later models are ignored.
                    if (hearthRange < 0f) if (bm is HearthModel hm) hearthRange = hm.hubRange;
                    if (campMaxDist < 0f) if (bm is CampModel cm) campMaxDist = cm.maxDistance;
                }
            }
            catch { }
            // Each live value is printed beside its config setting, so you can compare the value
            // in the model with the configured one.
            sb.Append("\n  values: prepPoints=").Append(prep).Append("(cfg ").Append(FCConfig.EmbarkPreparationPoints.Value).Append(")")
              .Append(" maxPicks=").Append(FCConfig.EmbarkMaxPicks.Value)
              .Append(" hearthRange=").Append(hearthRange).Append("(x").Append(FCConfig.HearthRangeMultiplier.Value).Append(")")
              .Append(" campDistance=").Append(campMaxDist).Append("(x").Append(FCConfig.CampRangeMultiplier.Value).Append(")")
              .Append(" coverageApplied=").Append(_coverageApplied);

            // Content-state lists
            int cs_essential = -1, cs_buildings = -1;
            try
            {
                // When the meta state or its content is not available, both counts stay -1.
                var content = Eremite.MB.MetaStateService != null ? Eremite.MB.MetaStateService.Content : null;
                if (content != null)
                {
                    if (content.essentialBuildings != null) cs_essential = content.essentialBuildings.Count;
                    if (content.buildings != null) cs_buildings = content.buildings.Count;
                }
            }
            catch { }

            sb.Append("\n  meta: essentialBuildings=").Append(cs_essential)
              .Append(" contentBuildings=").Append(cs_buildings)
              .Append(" | townHall=").Append(_fcTownHallRegistered)
              .Append(" cornerstones=").Append(_fcCornerstonesRegistered)
              .Append(" steamDlcGuard=").Append(_steamDlcVerifyFailed);

            // Name-presence audit
            try
            {
                // Names the audit expects in Settings.Buildings; LowTierCampNames is appended so
                // its entries are checked too.
                var required = new List<string> { "Biome Grass Spawner", "Homestead", FC_LookTemplateName };
                required.AddRange(LowTierCampNames);
                // Ordinal comparison makes the name check exact and case-sensitive.
                var present = new HashSet<string>(StringComparer.Ordinal);
                if (settings != null && settings.Buildings != null)
                    foreach (var bm in settings.Buildings)
                        if (bm != null && bm.Name != null) present.Add(bm.Name);
                var missing = new List<string>();
                foreach (var r in required)
                    if (!present.Contains(r)) missing.Add(r);
                // With 6 required names and one absent, this prints "5/6 present" and the absent
                // name follows MISSING=.
                sb.Append("\n  nameChecks: ").Append(required.Count - missing.Count).Append("/").Append(required.Count).Append(" present");
                if (missing.Count > 0) sb.Append("; MISSING=").Append(string.Join(", ", missing));
            }
            catch (Exception ex) { sb.Append("\n  nameChecks: ERR ").Append(ex.Message); }

            LogInfo(sb.ToString());
            // Set only after the log is written; the catch below sets it too, so a failing audit
            // is not retried.
            _auditLogged = true;
        }
        catch (Exception ex)
        {
            Instance.Logger.LogError("FC ERR RunStartupAudit: " + ex.Message);
            _auditLogged = true;
        }
    }

    /// <summary>
    /// Both postfixes hook BuildingsPanel.Start and call the same helper. Whichever runs first
    /// changes the flags; the second finds none left false and logs nothing.
    /// </summary>
    [HarmonyPatch(typeof(BuildingsPanel), "Start")]
    [HarmonyPostfix]
    private static void MakeRainCatchersRepeatable()
    {
        EnsureBuildingFlags("BuildingsPanel.Start");
    }

    [HarmonyPatch(typeof(BuildingsPanel), "Start")]
    [HarmonyPostfix]
    private static void MakeTradingPostMovable()
    {
        EnsureBuildingFlags("BuildingsPanel.Start");
    }

    /// <summary>
    /// where only labels the log line with the hook that applied the change.
    /// </summary>
    private static void EnsureBuildingFlags(string where)
    {
        try
        {
            var settings = MainController.Instance != null ? MainController.Instance.Settings : null;
            // Returns quietly while settings are missing or empty, so a later call can still apply
            // the flags.
            if (settings == null || settings.Buildings == null || settings.Buildings.Length == 0) return;
            int repeated = 0, moved = 0;
            foreach (var bm in settings.Buildings)
            {
                if (bm == null) continue;
                // Only false flags are changed and counted, and else-if keeps each model in one
                // category. That makes repeat calls no-ops.
                // Changes the shared model, so it applies to every later game in the
                // session.
                if (bm is Eremite.Buildings.RainCatcherModel && !bm.repeatable) { bm.repeatable = true; repeated++; }
                else if (bm is Eremite.Buildings.TradingPostModel  && !bm.movable)   { bm.movable = true;   moved++; }
            }
            // Logs only when something changed, so repeat calls stay silent.
            if (repeated > 0 || moved > 0)
                LogInfo($"FC: building flags applied at {where} — {repeated} rain catcher(s) repeatable, {moved} trading post(s) movable");
        }
        catch (Exception) { }
    }

        // --- Super Copy (opt-in): a copy inherits the SOURCE building's settings.
        static bool FC_SuperCopyOn()
            => FCConfig.SuperCopyRecipes.Value || FCConfig.SuperCopyWorkers.Value
            || FCConfig.SuperCopyRobots.Value || FCConfig.SuperCopyUpgrades.Value;

        /// <summary>
        /// Prefers the model name stored in the building's state and falls back to the live model's
        /// Name. Any exception gives null, which the capture treats as nothing to copy.
        /// </summary>
        static string FC_ModelNameOf(Eremite.Buildings.Building building)
        {
            try
            {
                if (building == null) return null;
                var st = building.BuildingState;
                if (st != null && !string.IsNullOrEmpty(st.model)) return st.model;
                return building.BuildingModel != null ? building.BuildingModel.Name : null;
            }
            catch { return null; }
        }

        // Snapshot the SOURCE building's settings and arm a template bound to that model.
        static void FC_CaptureCopyTemplate(Eremite.Buildings.Building source)
        {
            // Without a source or a model name there is nothing to bind a template to, so none is
            // created and the previously armed one stays in place.
            if (source == null) return;
            string srcModel = FC_ModelNameOf(source);
            if (string.IsNullOrEmpty(srcModel)) return;

            // realtimeSinceStartup is not scaled by Time.timeScale, so both lifetimes count real
            // seconds even while the game is paused or sped up.
            var tpl = new FC_CopyTemplate
            {
                model = srcModel,
                at = UnityEngine.Time.realtimeSinceStartup,
            };

            // Each capture section runs only when its toggle is on. Workers and robots share one
            // capture because both come from the same slot list.
            if (FCConfig.SuperCopyRecipes.Value) FC_CaptureRecipes(source, tpl);
            if (FCConfig.SuperCopyUpgrades.Value) FC_CaptureUpgrades(source, tpl);
            if (FCConfig.SuperCopyWorkers.Value || FCConfig.SuperCopyRobots.Value)
                FC_CaptureWorkplaces(source, tpl);

            // Pruning before Add means a fresh template is never removed by its own capture.
            FC_PruneCopyTemplates();
            FC_CopyTemplates.Add(tpl);

            // The armed template stays bound to THIS copied model; FC_TakeCopyTemplate checks
            // the model, so a different building type can't consume it.
            FC_ArmedTemplate = tpl;
            FC_ArmedAt = tpl.at;
        }

        /// <summary>
        /// Only Workshop sources have recipes; any other building leaves hasRecipes false.
        /// </summary>
        static void FC_CaptureRecipes(Eremite.Buildings.Building source, FC_CopyTemplate tpl)
        {
            try
            {
                var ws = source as Eremite.Buildings.Workshop;
                if (ws == null) return;
                var state = ws.state;
                if (state == null || state.recipes == null) return;

                // hasRecipes is set even when the recipe list is empty, so the apply step still
                // logs a 0/0 line.
                tpl.hasRecipes = true;
                for (int r = 0; r < state.recipes.Count; r++)
                {
                    var src = state.recipes[r];
                    // Null entries are skipped, so positions in tpl.recipes need not match the
                    // source list; FC_ApplyRecipes pairs recipes by model, not by index.
                    if (src == null) continue;
                    var snap = new FC_RecipeSnap
                    {
                        model = src.model,
                        active = src.active,
                        prio = src.prio,
                        limit = src.limit,
                        isLimitLocal = src.isLimitLocal,
                    };
                    var sets = src.ingredients;
                    if (sets != null)
                    {
                        for (int s = 0; s < sets.Length; s++)
                        {
                            // A list is added for every set, even a null one, so set positions
                            // line up by index with the copy's ingredients array.
                            var list = new List<FC_IngredientSnap>();
                            var ings = sets[s];
                            if (ings != null)
                            {
                                for (int i = 0; i < ings.Length; i++)
                                {
                                    var ing = ings[i];
                                    if (ing == null) continue;
                                    // Ingredients are stored by good name so they can be matched
                                    // on the copy regardless of their order within the set.
                                    list.Add(new FC_IngredientSnap { good = ing.good.name, priority = ing.priority, allowed = ing.allowed });
                                }
                            }
                            snap.sets.Add(list);
                        }
                    }
                    tpl.recipes.Add(snap);
                }
            }
            catch (Exception) { }
        }

        static void FC_CaptureUpgrades(Eremite.Buildings.Building source, FC_CopyTemplate tpl)
        {
            try
            {
                // Only upgradable buildings contribute; for others hasUpgrades stays false and
                // FC_ApplyUpgrades returns early.
                var ub = source as Eremite.Buildings.UpgradableBuilding;
                if (ub == null) return;
                var state = ub.UpgradableState;
                if (state == null) return;

                tpl.hasUpgrades = true;
                tpl.level = state.level;
                var ups = state.upgrades;
                if (ups == null) return;
                for (int r = 0; r < ups.Length; r++)
                {
                    var paths = new List<bool>();
                    var flags = ups[r];
                    // A null row still adds an empty list, keeping row indices aligned with
                    // state.upgrades for the apply loop.
                    if (flags != null)
                        for (int u = 0; u < flags.Length; u++) paths.Add(flags[u]);
                    tpl.upgrades.Add(paths);
                }
            }
            catch (Exception) { }
        }

        static void FC_CaptureWorkplaces(Eremite.Buildings.Building source, FC_CopyTemplate tpl)
        {
            try
            {
                // Worker slots come from ProductionBuilding.Workers, an array of actor ids with
                // one entry per slot.
                var pb = source as Eremite.Buildings.ProductionBuilding;
                if (pb == null) return;
                var ids = pb.Workers;
                if (ids == null) return;

                tpl.hasWorkers = true;
                for (int i = 0; i < ids.Length; i++)
                {
                    string race = "";
                    string robot = "";
                    int id = ids[i];
                    // An id of 0 or less is treated as an empty slot and recorded as two empty
                    // strings.
                    if (id > 0)
                    {
                        // Try the villager first, then the automaton.
                        Eremite.Characters.Villagers.Villager villager = null;
                        try { villager = Eremite.GameMB.VillagersService.GetVillager(id); }
                        catch { villager = null; }
                        // A villager match records only its race, so the copy is matched by race,
                        // not given the same villager.
                        if (villager != null)
                        {
                            race = villager.Race ?? "";
                        }
                        else
                        {
                            try
                            {
                                var actor = Eremite.GameMB.ActorsService.GetActor(id)
                                            as Eremite.Characters.Automatons.Automaton;
                                if (actor != null && actor.state != null)
                                    robot = actor.state.model ?? "";
                            }
                            catch { robot = ""; }
                        }
                    }
                    // One entry goes into both lists for every slot, so races and robotModels
                    // always have equal length and slot i is index i in each.
                    tpl.races.Add(race);
                    tpl.robotModels.Add(robot);
                }

                // Loose (non-occupying) automatons; capture is additive, never blocking.
                var ps = pb.ProductionBuildingState;
                var loose = ps != null ? ps.looseAutomatons : null;
                if (loose != null)
                {
                    for (int i = 0; i < loose.Count; i++)
                    {
                        int lid = loose[i];
                        if (lid > 0)
                        {
                            string robot = "";
                            try
                            {
                                var actor = Eremite.GameMB.ActorsService.GetActor(lid)
                                            as Eremite.Characters.Automatons.Automaton;
                                if (actor != null && actor.state != null)
                                    robot = actor.state.model ?? "";
                            }
                            catch { robot = ""; }
                            // Only loose automatons whose model resolved are stored; unlike the
                            // slot lists, looseRobots keeps no positions.
                            if (!string.IsNullOrEmpty(robot)) tpl.looseRobots.Add(robot);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // Worker slot dump: "ROBOT:model@slot" or "race@slot" joined by ","
        static string JoinSlots(FC_CopyTemplate tpl)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < tpl.races.Count; i++)
            {
                // A robot model wins over a race for the same slot. Slots with neither are
                // skipped, but later entries keep their real index: race A at slot 0 and robot M
                // at slot 2 give "A@0,ROBOT:M@2".
                if (!string.IsNullOrEmpty(tpl.robotModels[i]))
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append("ROBOT:").Append(tpl.robotModels[i]).Append("@").Append(i);
                }
                else if (!string.IsNullOrEmpty(tpl.races[i]))
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(tpl.races[i]).Append("@").Append(i);
                }
            }
            return sb.ToString();
        }

        static void FC_PruneCopyTemplates()
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked. A template
            // captured at 10 s is removed by any prune after 40 s.
            float now = UnityEngine.Time.realtimeSinceStartup;
            for (int i = FC_CopyTemplates.Count - 1; i >= 0; i--)
                if (now - FC_CopyTemplates[i].at > FC_CopyTemplateLifetime) FC_CopyTemplates.RemoveAt(i);
        }

        static FC_CopyTemplate FC_TakeCopyTemplate(string model)
        {
            // A take does not clear the armed template, so several copies of the same model placed
            // within the window all receive it.
            if (FC_ArmedTemplate == null || string.IsNullOrEmpty(model)) return null;
            // The template must match the model and still be within the arm lifetime;
            // taking it refreshes the arm time.
            if (model != FC_ArmedTemplate.model) return null;
            if (UnityEngine.Time.realtimeSinceStartup - FC_ArmedAt > FC_CopyTemplateArmLifetime) return null;
            // Each successful take restarts the arm window from now.
            FC_ArmedAt = UnityEngine.Time.realtimeSinceStartup;
            return FC_ArmedTemplate;
        }

        static void FC_ApplyRecipes(Eremite.Buildings.Building copy, FC_CopyTemplate tpl)
        {
            // There is no try here, so an exception reaches the caller. There is no config check
            // either: the caller decides whether recipes are applied.
            var ws = copy as Eremite.Buildings.Workshop;
            if (ws == null) return;
            var state = ws.state;
            if (state == null || state.recipes == null) return;

            int appliedSets = 0;
            for (int r = 0; r < tpl.recipes.Count; r++)
            {
                var snap = tpl.recipes[r];
                // Match the copy's recipe entry by model.
                Eremite.Buildings.WorkshopRecipeState dst = null;
                for (int i = 0; i < state.recipes.Count; i++)
                {
                    var cand = state.recipes[i];
                    if (cand != null && cand.model == snap.model) { dst = cand; break; }
                }
                // A recipe the copy does not have is skipped and not counted.
                if (dst == null) continue;
                dst.active = snap.active;
                dst.prio = snap.prio;
                dst.limit = snap.limit;
                dst.isLimitLocal = snap.isLimitLocal;

                var sets = dst.ingredients;
                if (sets == null) continue;
                // Sets are paired by index and the loop stops at the shorter side, so extra sets
                // on either side are left unchanged.
                for (int s = 0; s < sets.Length && s < snap.sets.Count; s++)
                {
                    var ings = sets[s];
                    if (ings == null) continue;
                    var srcIngs = snap.sets[s];
                    for (int i = 0; i < ings.Length; i++)
                    {
                        var ing = ings[i];
                        if (ing == null) continue;
                        for (int j = 0; j < srcIngs.Count; j++)
                        {
                            // An ingredient on the copy whose good name is not in the source set
                            // keeps its default flags.
                            if (srcIngs[j].good != ing.good.name) continue;
                            // Copying is assignment: the source's flags replace the copy's defaults.
                            ing.allowed = srcIngs[j].allowed;
                            ing.priority = srcIngs[j].priority;
                            break;
                        }
                    }
                }
                // Counts recipes matched, not ingredient sets: a source with 3 recipes of which 2
                // exist on the copy logs 2/3.
                appliedSets++;
            }
            if (tpl.hasRecipes)
                FileLog("  supercopy recipes applied: " + appliedSets + "/" + tpl.recipes.Count);
        }

        static void FC_ApplyUpgrades(Eremite.Buildings.Building copy, FC_CopyTemplate tpl)
        {
            // The toggle is checked again here, so a template captured with upgrades on is not
            // applied once the option is turned off.
            if (!FCConfig.SuperCopyUpgrades.Value) return;
            // Level 0 means nothing was bought, so there is nothing to grant.
            if (tpl == null || !tpl.hasUpgrades || tpl.level <= 0) return;
            var ub = copy as Eremite.Buildings.UpgradableBuilding;
            if (ub == null) return;
            var state = ub.UpgradableState;
            if (state == null || state.upgrades == null) return;

            int granted = 0;
            // Rows and paths are paired by index and bounded by both sides, so a template from a
            // building with more rows or paths cannot index past the copy's arrays.
            for (int l = 0; l < tpl.upgrades.Count && l < state.upgrades.Length; l++)
            {
                var flags = tpl.upgrades[l];
                var dst = state.upgrades[l];
                if (dst == null) continue;
                for (int p = 0; p < flags.Count && p < dst.Length; p++)
                {
                    if (!flags[p]) continue;
                    // Each true path is granted through GrantUpgrade; a failing grant is skipped
                    // and not counted, and the rest continue.
                    try { ub.GrantUpgrade(l, p); granted++; }
                    catch (Exception) { }
                }
            }
            // The level is set directly after the grants, then the view is refreshed so the copy
            // shows that level.
            state.level = tpl.level;
            try { ub.ShowUpgradesLevel(); } catch { }
            if (granted > 0) FileLog("  supercopy upgrades granted: " + granted);
        }

        // Spawn ONE robot into a worker slot; returns the actor id or 0.
        //   - costs Parts when RobotCopyCostsParts is on and affordable; nothing spawns without
        //     Parts and nothing is charged without a spawn;
        //   - charged after the robot is placed; the task is this building's profession behaviour
        //     for workshops and institutions.
        static int FC_SpawnRobotIntoSlot(Eremite.Buildings.ProductionBuilding building, int index, string robotModel)
        {
            // An unknown model name returns 0 before any cost check or spawn.
            var model = RobotMenuSlot.ResolveAutomatonByName(robotModel);
            if (model == null) return 0;

            // With RobotCopyCostsParts off the price is 0, so the affordability check is skipped.
            int price = FCConfig.RobotCopyCostsParts.Value ? RobotMenuSlot.PartsCost : 0;
            if (price > 0 && RobotMenuSlot.GetAvailableParts() < price) return 0;

            Eremite.Characters.ActorTaskType task = Eremite.Characters.ActorTaskType.None;
            // Only workshops and institutions take a task from their profession's behaviour; on
            // other buildings the robot keeps ActorTaskType.None.
            if (building is Eremite.Buildings.IWorkshop || building is Eremite.Buildings.Institution)
            {
                var bm2 = building.BuildingModel;
                var prof = bm2 != null ? bm2.Profession : null;
                if (prof != null) task = prof.behaviour;
            }

            try
            {
                var automaton = RobotMenuSlot.CreateRobotActor(building, model, task);
                if (automaton == null) return 0;

                // Placement order: the free slot at index first; otherwise an occupying model goes
                // through AddAutomaton and a non-occupying one into the loose list.
                if (building.IsWorkplaceFree(index)) building.Join(index, automaton);
                else if (model.occupiesWorkplace) building.AddAutomaton(automaton); // overflow
                else building.AddLooseAutomaton(automaton.Id);

                automaton.SetUpAutomatonBrain();
                // Parts are consumed last, so if creation or placement throws, the catch returns 0
                // and nothing is charged.
                RobotMenuSlot.ConsumeParts(price, "supercopy"); // after the robot is in the world
                return automaton.Id;
            }
            catch (Exception) { }
            return 0;
        }

        // Loose (non-occupying) automaton into the copy's looseAutomatons list. Returns true on success.
        static bool FC_SpawnLooseRobot(Eremite.Buildings.ProductionBuilding building, string robotModel)
        {
            // Uses the same resolve and affordability checks as FC_SpawnRobotIntoSlot; loose
            // robots always get ActorTaskType.None.
            var model = RobotMenuSlot.ResolveAutomatonByName(robotModel);
            if (model == null) return false;

            int price = FCConfig.RobotCopyCostsParts.Value ? RobotMenuSlot.PartsCost : 0;
            if (price > 0 && RobotMenuSlot.GetAvailableParts() < price) return false;

            try
            {
                var automaton = RobotMenuSlot.CreateRobotActor(
                    building, model, Eremite.Characters.ActorTaskType.None);
                if (automaton == null) return false;
                building.AddLooseAutomaton(automaton.Id);
                automaton.SetUpAutomatonBrain();
                // Charged only after the robot is added and its brain set up; any exception
                // returns false with nothing charged.
                RobotMenuSlot.ConsumeParts(price, "supercopy-loose");
                return true;
            }
            catch (Exception) { return false; }
        }

        // diagnostics
        static string FC_WorkersDump(Eremite.Buildings.ProductionBuilding building)
        {
            try
            {
                // Joins the raw slot ids with commas, so one occupied and two empty slots look
                // like "12,0,0"; "null" marks a missing array and "?" a failure.
                var ids = building.Workers;
                if (ids == null) return "null";
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < ids.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(ids[i]);
                }
                return sb.ToString();
            }
            catch { return "?"; }
        }
    }
}
