/*
 * Lets a races-menu entry spend a pipe good from main storage to create automatons for the
 * building the menu was opened for. SetUp reads that building from the menu by reflection, finds
 * the slot's icon, counter text and button, and wires the click handler. While the menu is active,
 * Update refreshes the affordable count, the button state and, until it succeeds, the icon. A
 * click picks an automaton model and checks the pipe stock. It then either spawns one robot, or,
 * with the shift modifier held, fills free workplaces at one pipe cost each, and finally closes
 * the menu. The static Pending fields, set through RememberSlot, choose the workplace where bulk
 * filling starts.
 */
using System;
using System.Reflection;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WelroDex
{
    /// <summary>
    /// RacesMenu 中的机器人菜单项。
    /// 单击：消耗管道，生产建筑生成 1 台对应行为的机器人 / 收集建筑生成 1 台；
    /// 按住 Shift 单击：按管道数量尽可能填满空工人位，每台消耗一份管道。
    /// A slot in the races menu that spends pipes from main storage to place an automaton in the
    /// building the menu was opened for.
    /// </summary>
    public class RobotMenuSlot : MonoBehaviour
    {
        // 记录用户点过的工人格子（0 基编号），批量填充时从这一格开始。
        internal static int PendingSlotIndex;
        /// <summary>
        /// Paired with PendingSlotIndex. FillAllFreeWorkplaces uses the remembered index only when
        /// this id matches the building being filled, so an index recorded for another building is
        /// ignored.
        /// </summary>
        internal static int PendingBuildingId;

        /// <summary>
        /// Cached by ShiftHeld on the first successful lookup and shared by every slot. Once set,
        /// they are not looked up again.
        /// </summary>
        private static PropertyInfo? shiftActionProp;
        private static MethodInfo? shiftTriggerMethod;

        /// <summary>
        /// Per-slot state filled in by SetUp. Update does nothing while menu is still null.
        /// </summary>
        private RacesMenu? menu;
        private Building? building;
        private Image? iconImage;
        private TMP_Text? counterText;
        private Button? button;
        /// <summary>
        /// Set once a sprite has been applied, so Update stops calling TrySetIcon each frame. SetUp
        /// clears it again.
        /// </summary>
        private bool iconResolved;

        /// <summary>
        /// Read from the config entry on every use, so a changed value shows up in the next frame's
        /// counter and applies to the next click.
        /// </summary>
        internal static int PartsCost => FCConfig.RobotDeployPartsCost.Value;

        /// <summary>
        /// Stores the building id and workplace index for the next bulk fill. A null building keeps
        /// the previous values. The index is not range-checked here; FillAllFreeWorkplaces checks
        /// it before use.
        /// </summary>
        internal static void RememberSlot(ProductionBuilding building, int slotIndex)
        {
            try
            {
                if (building == null)
                {
                    return;
                }

                PendingBuildingId = building.Id;
                PendingSlotIndex = slotIndex;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Must run before the slot does anything useful: Update, the counter and the click handler
        /// all depend on the menu, building and widgets resolved here.
        /// </summary>
        public void SetUp(RacesMenu menu)
        {
            this.menu = menu;
            // Null if the field is absent or not a Building. The button then stays disabled and a
            // click just closes the menu.
            // The building comes from a private RacesMenu field. If that field is missing, building is
            // null, the button stays disabled and a click only closes the menu.
            building = ReadPrivateField(menu, "building") as Building;

            // Each lookup tries the exact child path first, then falls back to any descendant,
            // active or inactive, with the given object name.
            iconImage = FindImage(transform, "Content/Mask/Icon", "Icon");
            counterText = FindText(transform, "Content/Counter", "Counter");
            button = GetComponentInChildren<Button>();

            if (button != null)
            {
                // Clearing first means a slot that is set up again does not stack a second
                // handler.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnRobotClicked);
            }

            // The icon may stay unset here if the settings are not loaded yet. In that case Update
            // keeps retrying while the menu is active.
            iconResolved = false;
            TrySetIcon();
            UpdateCounter();
        }

        /// <summary>
        /// Stops refreshing as soon as the menu object is inactive, for example after CloseMenu
        /// hides it.
        /// </summary>
        private void Update()
        {
            if (menu != null && menu.gameObject.activeInHierarchy)
            {
                UpdateCounter();
                if (!iconResolved)
                {
                    TrySetIcon();
                }
            }
        }

        /// <summary>
        /// Shows the same automaton model a click would use, preferring its round icon over the
        /// plain one. A missing widget, model or sprite, or any exception, leaves iconResolved
        /// false, so the next frame tries again.
        /// </summary>
        private void TrySetIcon()
        {
            try
            {
                if (iconImage == null)
                {
                    return;
                }

                AutomatonModel? candidate = ResolvePumpAutomaton();
                if (candidate == null)
                {
                    return;
                }

                Sprite? sprite = candidate.roundIcon != null ? candidate.roundIcon : candidate.icon;
                if (sprite == null)
                {
                    return;
                }

                iconImage.sprite = sprite;
                iconImage.material = null;
                iconResolved = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs from SetUp and on every active frame. Each call reads storage and scans the goods
        /// list through GetAvailableParts.
        /// </summary>
        private void UpdateCounter()
        {
            if (counterText != null)
            {
                // Whole robots affordable, by integer division: 7 pipes at cost 3 shows 2. A cost of
                // zero or less sets no pipe limit.
                counterText.text = PartsCost > 0 ? (GetAvailableParts() / PartsCost).ToString() : "∞";
            }

            if (button != null)
            {
                // Re-evaluated every frame. The button is enabled only for production buildings
                // that are workshops, collectors or institutions.
                // Enables the button for the same building kinds that OnRobotClicked can place a robot in.
                button.interactable = building is ProductionBuilding prod && (prod is IWorkshop || prod is ICollector || prod is Institution);
            }

            if (iconImage != null)
            {
                // Cleared every frame, so a material set on the icon from elsewhere does not last.
                // Clearing the material each frame keeps the icon on Unity's default UI material.
                iconImage.material = null;
            }
        }

        /// <summary>
        /// Returns null when root is null or nothing matches. If several descendants share the
        /// fallback name, the first one GetComponentsInChildren returns wins.
        /// </summary>
        private static Image? FindImage(Transform? root, string path, string fallbackName)
        {
            Transform? child = root != null ? root.Find(path) : null;
            Image? image = child != null ? child.GetComponent<Image>() : null;
            if (image != null)
            {
                return image;
            }

            if (root == null)
            {
                return null;
            }

            foreach (Image candidate in root.GetComponentsInChildren<Image>(true))
            {
                if (candidate.gameObject.name == fallbackName)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The same two-step lookup as FindImage, for TextMeshPro text.
        /// </summary>
        private static TMP_Text? FindText(Transform? root, string path, string fallbackName)
        {
            Transform? child = root != null ? root.Find(path) : null;
            TMP_Text? text = child != null ? child.GetComponent<TMP_Text>() : null;
            if (text != null)
            {
                return text;
            }

            if (root == null)
            {
                return null;
            }

            foreach (TMP_Text candidate in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (candidate.gameObject.name == fallbackName)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Every path ends by closing the menu, including the catch. The pipe check runs before the
        /// building kind is examined, so a building with too few pipes closes the menu without
        /// reaching either spawn branch.
        /// </summary>
        private void OnRobotClicked()
        {
            try
            {
                if (!(building is ProductionBuilding prod))
                {
                    CloseMenu();
                    return;
                }

                AutomatonModel? pump = ResolvePumpAutomaton();
                if (pump == null)
                {
                    CloseMenu();
                    return;
                }

                BuildingModel? bm = prod.BuildingModel;
                ProfessionModel? profData = bm != null ? bm.Profession : null;
                ActorTaskType behaviour = profData != null ? profData.behaviour : default;   // 建筑职业对应的机器人行为
                // Read once per click. With Shift held, pipes are charged inside
                // FillAllFreeWorkplaces for each placed robot instead of once at the end of this
                // method.
                bool infinite = ShiftHeld();
                // Too few pipes for one robot: nothing is spawned, with Shift or without.
                if (PartsCost > 0 && GetAvailableParts() < PartsCost)
                {
                    CloseMenu();
                    return;
                }

                // A workshop or institution with no profession behaviour falls through to the
                // collector branch if it is also a collector; otherwise the menu just closes.
                // A workshop or institution whose profession has no behaviour goes on to the collector
                // check. If it is not a collector either, the menu closes without spawning anything or
                // charging pipes.
                if ((prod is IWorkshop || prod is Institution) && behaviour != default)       // 工坊 / 学院类：生成对应行为机器人
                {
                    if (infinite)
                    {
                        FillAllFreeWorkplaces(prod, pump, behaviour);
                    }
                    else
                    {
                        SpawnRobotWithBehaviour(prod, pump, behaviour);
                    }
                }
                else if (prod is ICollector)                        // 采集类：生成 1 个通用机器人
                {
                    if (infinite)
                    {
                        FillAllFreeWorkplaces(prod, pump, default);
                    }
                    else
                    {
                        // Collector buildings get their robot through the game's spawn service
                        // rather than CreateRobotActor, with no behaviour override.
                        GameMB.AutomatonsService.SpawnNewAutomaton(pump, prod);   // 收集机器人
                    }
                }
                else
                {
                    CloseMenu();
                    return;
                }

                // 消耗在点击时同步进行（不依赖机器人入驻）。
                // Pipes are charged after the spawn. Math.Min keeps the removal within the stock, so a
                // short stock is emptied rather than driven negative.
                if (!infinite)                                      // 按住 Shift 则不在此处消耗
                {
                    ConsumeParts(PartsCost, pump.Name);
                }
                CloseMenu();
            }
            catch (Exception)
            {
                // If closing fails inside the catch, that second exception is swallowed as well.
                try { CloseMenu(); } catch { }
            }
        }

        // 按住 Shift 单击：遍历生产建筑所有工人位，尽可能多地生成目标行为机器人并填入空位；
        // 每成功生成一台消耗一份管道，管道不足则停止。
        private void FillAllFreeWorkplaces(ProductionBuilding prod, AutomatonModel pump, ActorTaskType behaviour)
        {
            try
            {
                // The loop below treats each index of this array as a workplace index, passed to
                // IsWorkplaceFree and Join. Its length is how many workplaces are visited.
                int[] workers = prod.Workers;
                if (workers == null || workers.Length == 0)
                {
                    return;
                }

                // 不占岗位的机器人：只生成 1 个额外机器人
                if (!pump.occupiesWorkplace)
                {
                    Automaton? rb = CreateRobotActor(prod, pump, behaviour);
                    if (rb != null)
                    {
                        prod.AddLooseAutomaton(rb.Id);
                        rb.SetUpAutomatonBrain();
                        // Pipes are charged only when the robot was actually created.
                        ConsumeParts(PartsCost, pump.Name);
                    }
                    return;
                }

                // 每台消耗 单价 个管道，最多填 管道数 / 单价 个空位
                if (GetAvailableParts() < PartsCost && PartsCost > 0)
                {
                    return;
                }
                int bulkCost = PartsCost;
                // The budget is counted once, up front. For example, 10 pipes at cost 3 allows 3
                // robots. With a cost of zero or less, the budget is the workplace count, so only
                // free workplaces limit the fill.
                int budget = bulkCost > 0 ? GetAvailableParts() / bulkCost : workers.Length;
                // Begins at the remembered slot only if it was recorded for this building and is
                // within range. Otherwise it begins at workplace 0.
                int start = (PendingBuildingId == prod.Id && PendingSlotIndex >= 0 && PendingSlotIndex < workers.Length) ? PendingSlotIndex : 0;
                int filled = 0;

                for (int step = 0; step < workers.Length; step++)
                {
                    if (filled >= budget)
                    {
                        break;
                    }
                    // Wraps around the array. With 4 workplaces and start 2, the indices visited
                    // are 2, 3, 0, 1.
                    int i = (step + start) % workers.Length;
                    if (!prod.IsWorkplaceFree(i))
                    {
                        continue;
                    }

                    Automaton? robot = CreateRobotActor(prod, pump, behaviour);
                    if (robot == null)
                    {
                        // A failed creation ends the whole fill. No pipes are charged for it.
                        break;
                    }

                    // The robot is joined to workplace i before its brain is set up, and each
                    // successful placement is charged separately.
                    prod.Join(i, robot);
                    robot.SetUpAutomatonBrain();
                    ConsumeParts(bulkCost, pump.Name);
                    filled++;
                }
            }
            catch (Exception)
            {
            }
        }

        // 创建一个尚未加入建筑的机器人 Actor（便于调用方决定放入工位还是额外生成）。
        internal static Automaton? CreateRobotActor(ProductionBuilding prod, AutomatonModel pump, ActorTaskType behaviour)
        {
            // Returns an automaton placed at the building entrance and set up for it, but not yet
            // assigned a place in it. Callers must add it with Join, AddAutomaton or
            // AddLooseAutomaton, then call SetUpAutomatonBrain. A missing prefab or any exception
            // returns null.
            try
            {
                if (pump.prefab == null)
                {
                    return null;
                }

                Automaton robot = UnityEngine.Object.Instantiate<Automaton>(pump.prefab);
                robot.transform.position = prod.Entrance;
                robot.transform.rotation = Quaternion.identity;
                robot.state.model = pump.Name;      // 机器人形象 = 选定的自动机模型
                robot.SetUp(prod);                  // SetUp 会覆盖 behaviour，因此之后再写入目标行为
                // Passing default keeps whatever behaviour SetUp chose, which is what the
                // collector fill relies on.
                if (behaviour != default)
                {
                    robot.state.behaviour = behaviour;
                }
                return robot;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up the game's "more" modifier action and the matching IsTriggering overload by
        /// reflection. A missing input service, config, property, action or method, or any
        /// exception, counts as Shift not held.
        /// </summary>
        private static bool ShiftHeld()
        {
            try
            {
                IInputService? input = MB.InputService;
                if (input == null)
                {
                    return false;
                }

                if (shiftActionProp == null)
                {
                    object? set = MB.InputConfig;
                    if (set == null)
                    {
                        return false;
                    }

                    shiftActionProp = set.GetType().GetProperty("InputModifierMore");
                    if (shiftActionProp == null)
                    {
                        return false;
                    }
                }

                // The action object is read fresh on each call; only the PropertyInfo and
                // MethodInfo are cached.
                object? inputConfig = MB.InputConfig;
                var shiftAction = shiftActionProp.GetValue(inputConfig, null);
                if (shiftAction == null)
                {
                    return false;
                }

                if (shiftTriggerMethod == null)
                {
                    // The overload is chosen by the runtime type of the action and looked up on
                    // the input service interface.
                    shiftTriggerMethod = typeof(IInputService).GetMethod("IsTriggering", new Type[] { shiftAction.GetType() });
                    if (shiftTriggerMethod == null)
                    {
                        return false;
                    }
                }

                return (bool)shiftTriggerMethod.Invoke(input, new object[] { shiftAction });
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 消耗管道（同步、安全，不依赖机器人入驻）

        internal static void ConsumeParts(int cost, string reason)
        {
            // Does nothing for a cost of zero or less, or when the pipe good or main storage
            // cannot be found.
            try
            {
                if (cost <= 0)
                {
                    return;
                }

                GoodModel? good = ResolvePartsGood();
                if (good == null)
                {
                    return;
                }

                Storage? storage = GameMB.StorageService != null ? GameMB.StorageService.Main : null;
                if (storage == null || storage.Goods == null)
                {
                    return;
                }

                int have = storage.Goods.GetAmount(good.Name);
                // For example, a cost of 3 with 2 in stock removes 2. With none in stock, nothing
                // is removed.
                int remove = Math.Min(cost, have);
                if (remove > 0)
                {
                    storage.Goods.Remove(good.Name, remove);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A robot that occupies a workplace is added through AddAutomaton, so the building picks
        /// the slot. Otherwise it is registered as a loose automaton by id. Its brain is set up
        /// only after placement.
        /// </summary>
        private static void SpawnRobotWithBehaviour(ProductionBuilding prod, AutomatonModel pump, ActorTaskType behaviour)
        {
            try
            {
                Automaton? robot = CreateRobotActor(prod, pump, behaviour);
                if (robot == null)
                {
                    return;
                }

                if (pump.occupiesWorkplace)
                {
                    prod.AddAutomaton(robot);
                }
                else
                {
                    prod.AddLooseAutomaton(robot.Id);
                }

                robot.SetUpAutomatonBrain();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hides the menu by deactivating its object rather than destroying it, so this slot and
        /// its listener remain for the next opening.
        /// </summary>
        private void CloseMenu()
        {
            try
            {
                if (menu != null && menu.gameObject != null)
                {
                    menu.gameObject.SetActive(false);
                }
            }
            catch (Exception)
            {
            }
        }

        // 小工具

        internal static int GetAvailableParts()
        {
            // Any failure, a missing pipe good or missing main storage gives 0. With a positive
            // cost, that shows 0 on the counter and makes clicks close without spawning.
            try
            {
                GoodModel? good = ResolvePartsGood();
                if (good == null)
                {
                    return 0;
                }

                Storage? storage = GameMB.StorageService.Main;
                if (storage == null)
                {
                    return 0;
                }

                return storage.GetAmount(good.Name);
            }
            catch
            {
                return 0;
            }
        }

        private static GoodModel? ResolvePartsGood()
        {
            // Not wrapped in try. An exception here, such as a missing controller instance,
            // reaches the callers, which both catch it.
            Settings? settings = MainController.Instance.Settings;
            if (settings == null || settings.Goods == null)
            {
                return null;
            }

            // Returns the first good in settings order whose displayed name contains 管道 or,
            // case-insensitively, "pipe". Because it matches localized text, the result depends on
            // the active language. A good whose name cannot be read is treated as an empty name
            // and skipped. The list is scanned on every call without caching.
            foreach (GoodModel good in settings.Goods)
            {
                if (good == null)
                {
                    continue;
                }

                string? display = null;
                try { display = good.displayName != null ? good.displayName.Text : null; } catch { }
                string lower = (display ?? "").ToLowerInvariant();
                if (lower.Contains("管道") || lower.Contains("pipe"))
                {
                    return good;
                }
            }
            return null;
        }

        internal static AutomatonModel? ResolvePumpAutomaton()
        {
            try
            {
                Settings? settings = MainController.Instance.Settings;
                if (settings == null || settings.Automatons == null)
                {
                    return null;
                }

                AutomatonModel? fallback = null;
                // The first match in settings order wins. It is either a model whose name contains
                // "Pump", or one whose behaviour name contains "Collector", ignoring case. A
                // collector-behaviour model listed before a pump model is therefore chosen over
                // it. With no match, the first non-null model is returned.
                foreach (AutomatonModel a in settings.Automatons)
                {
                    if (a == null)
                    {
                        continue;
                    }

                    string name = a.Name;
                    string behaviour = a.behaviour.ToString();
                    if (fallback == null)
                    {
                        fallback = a;       // 默认：第一个存在的自动机
                    }

                    if (name.IndexOf("Pump", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return a;
                    }

                    if (behaviour.IndexOf("Collector", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return a;
                    }
                }

                if (fallback != null)
                {
                    return fallback;
                }

                // Reached only when the list holds no non-null models.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. A null, empty or unknown name, or a
        /// lookup failure, falls back to ResolvePumpAutomaton.
        /// </summary>
        internal static AutomatonModel? ResolveAutomatonByName(string? name)
        {
            try
            {
                if (!string.IsNullOrEmpty(name))
                {
                    Settings? settings = MainController.Instance.Settings;
                    if (settings != null && settings.Automatons != null)
                    {
                        foreach (AutomatonModel a in settings.Automatons)
                        {
                            if (a != null && a.Name == name)
                            {
                                return a;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ResolvePumpAutomaton();
        }

        private static object? ReadPrivateField(object target, string fieldName)
        {
            Type? type = target.GetType();
            // Searches only the runtime type's own instance fields. A private field declared on a
            // base class is not found this way, so the result is null. Target must not be null,
            // since GetType is called on it.
            FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return field != null ? field.GetValue(target) : null;
        }
    }
}
