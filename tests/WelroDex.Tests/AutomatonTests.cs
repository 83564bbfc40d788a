/*
 * Checks the plug-in's automaton and actor-task patches by calling the patched game methods
 * directly on bare components. The constructor loads the game and installs a fresh StateService,
 * so no effects carry over between tests. The tooltip test puts the shared text table back itself.
 */
using Eremite;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Characters.Behaviours;
using Eremite.Characters.Villagers;
using Eremite.Model;
using Eremite.Services;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J9 through the patched game methods, at the config defaults (output x5, speed x2).
    public class AutomatonTests
    {
        public AutomatonTests()
        {
            // xUnit builds a new instance for every test, so this load and the state reset run
            // before each one.
            Game.Load();
            Serviceable.StateService = new StateService();
        }

        // The automaton (it cannot crit) gets the whole part of the bonus first, then the multiplier: (1 + 2) x 5.
        [Fact]
        public void OnlyAutomatonsProduceMoreAndFaster()
        {
            var workshop = NumberTests.Building<Workshop>(Game.Model<WorkshopModel>("Smelter"));
            workshop.UpgradableState.chanceForExtraProductionBonus = 2f;
            var (robot, villager) = (new GameObject("Automaton").AddComponent<Automaton>(), new GameObject("Villager").AddComponent<Villager>());
            var calculator = new ProductionCalculator();
            var service = new EffectsService();
            // The villager gets 1 from the same workshop and the same 0f last argument, so the
            // bonus chance and the x5 output apply only to the automaton.
            Assert.Equal((15, 1), (calculator.GetProductionMultiplier(workshop, null, robot, 0f), calculator.GetProductionMultiplier(workshop, null, villager, 0f)));
            // The speed doubles only for the automaton: 2 against 1 for the villager in the same
            // workshop.
            Assert.Equal((2f, 1f), (service.GetProductionRate(workshop, robot, null), service.GetProductionRate(workshop, villager, null)));
        }

        [Fact]
        public void TheAutomatonTooltipHasTheModsTextAndInstantTasksShowNothing()
        {
            const string tooltip = "GameUI_WorkerSlot_AutomatonTooltip_Desc", other = "GameUI_Other";
            // Both keys get a stored English text, but only the tooltip key must answer something
            // else, so the mod replaces that one key and leaves the rest alone.
            MB.Texts[(SystemLanguage.English, tooltip)] = "stored";
            MB.Texts[(SystemLanguage.English, other)] = "stored";
            // The finally removes both entries even when an assert fails, because MB.Texts is
            // shared by every test.
            try
            {
                Assert.NotEqual("stored", MB.GetText(tooltip));
                Assert.NotEmpty(MB.GetText(tooltip));
                Assert.Equal("stored", MB.GetText(other));
            }
            finally { MB.Texts.Remove((SystemLanguage.English, tooltip)); MB.Texts.Remove((SystemLanguage.English, other)); }
            // The sprite is set, so the null icon comes from the patched GetIcon and not from an
            // empty field.
            var instant = new BaseInstantTask { icon = new Sprite() };
            Assert.Equal((null, ""), (instant.GetIcon(), instant.GetDescription()));
        }

        [Fact]
        public void AnEmptyBrainAnswersNeutralValuesAndANeedsTaskWithoutVillagerCannotStart()
        {
            var brain = new ActorBrain();
            // A brain with no current task answers a null icon, empty text, zero progress and
            // Good.None instead of failing.
            Assert.Equal((null, "", 0f, Good.None), (brain.GetCurrentIcon(), brain.GetCurrentDescription(), brain.GetCurrentProgress(), brain.GetCurrentGood()));
            var needs = new FulfillNeeds();
            // The villager passed to SetUp is null, and that is the case CanStart must refuse.
            needs.SetUp(null, brain, new ActorTaskState(ActorTaskType.Work));
            Assert.False(needs.CanStart());
        }

        // A started task list leaves a weak idle wait on top, unless one of its tasks is already on top.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AStartedTaskListLeavesAWeakIdleWaitOnTop(bool withTask)
        {
            var brain = new ActorBrain();
            var list = new ActorTasksList();
            var task = new ActorTask();
            // In the true case the list holds one task, and the push should leave that task on
            // top.
            if (withTask) list.tasks.Add(task);
            list.SetUp(new GameObject("Villager").AddComponent<Villager>(), brain, new ActorTaskState(ActorTaskType.Work));
            brain.PushTask(list);
            // The brain's stack is private, so Traverse reads it to peek at the top task.
            var top = Traverse.Create(brain).Field("stack").GetValue<System.Collections.Generic.Stack<ActorTask>>().Peek();
            if (withTask) Assert.Same(task, top);
            else Assert.Equal(ActorTaskType.Weak, Traverse.Create(Assert.IsType<IdleWait>(top)).Field("state").GetValue<ActorTaskState>().type);
        }
    }
}
