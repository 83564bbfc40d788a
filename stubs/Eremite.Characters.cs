// Stand-in for the game's Eremite.Characters code (not the real game): actors with a brain that runs
// a stack of tasks (.Behaviours), automatons (.Automatons) and villagers (.Villagers), as the plug-in
// reads and patches them.
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Eremite.Buildings;
using Eremite.Characters.Villagers;
using Eremite.Model;
using Eremite.Model.Sound;
using UnityEngine;

namespace Eremite.Characters
{
    public enum ActorTaskType { None, Weak, Work, Collector }

    public class Actor : MonoBehaviour
    {
        public int Id { get; set; }
        public ActorBrain Brain { get; protected set; }
        public virtual bool CanCritProduction => true;
    }

    public class ActorTaskState
    {
        public ActorTaskType type;
        public ActorTaskState(ActorTaskType type) { this.type = type; }
    }

    public class ActorTask
    {
        protected Actor actor;
        protected ActorBrain brain;
        protected ActorTaskState state;
        public Sprite icon;

        public virtual void SetUp(Actor actor, ActorBrain brain, ActorTaskState state)
        {
            this.actor = actor;
            this.brain = brain;
            this.state = state;
        }

        public virtual void OnStart() { }
        public virtual Sprite GetIcon() => icon;
        public virtual string GetDescription() => GetType().Name;
        public virtual float GetProgress() => 0f;
        public virtual Good GetGood() => Good.None;
    }

    // The current task is the top of the stack; a pushed task starts at once.
    public class ActorBrain
    {
        Stack<ActorTask> stack = new Stack<ActorTask>();

        public void PushTask(ActorTask task)
        {
            stack.Push(task);
            task.OnStart();
        }

        public Sprite GetCurrentIcon() => stack.Peek().GetIcon();
        public string GetCurrentDescription() => stack.Peek().GetDescription();
        public float GetCurrentProgress() => stack.Peek().GetProgress();
        public Good GetCurrentGood() => stack.Peek().GetGood();
    }
}

namespace Eremite.Characters.Behaviours
{
    // Runs its tasks in order: on start they go onto the brain's stack, the first on top.
    public class ActorTasksList : ActorTask
    {
        public readonly List<ActorTask> tasks = new List<ActorTask>();

        public override void OnStart()
        {
            for (int i = tasks.Count - 1; i >= 0; i--) brain.PushTask(tasks[i]);
        }
    }

    public class IdleWait : ActorTask { }

    public class FulfillNeeds : ActorTask
    {
        Villager villager;

        public override void SetUp(Actor actor, ActorBrain brain, ActorTaskState state)
        {
            base.SetUp(actor, brain, state);
            villager = actor as Villager;
        }

        public bool CanStart() => !villager.IsDead;
    }

    public class BaseInstantTask : ActorTask
    {
        public override Sprite GetIcon() => icon;
        public override string GetDescription() => GetType().Name;
    }
}

namespace Eremite.Characters.Automatons
{
    public class AutomatonModel : ScriptableObject
    {
        public ActorTaskType behaviour;
        public Sprite icon, roundIcon;
        public Automaton prefab;
        public bool occupiesWorkplace;
        public string Name => name;
    }

    public class AutomatonState
    {
        public string model;
        public ActorTaskType behaviour;
        public int workId;
    }

    public class Automaton : Actor
    {
        public AutomatonState state;

        void Awake() { state = new AutomatonState(); }

        public override bool CanCritProduction => false;

        // Takes a new id, works for the building with its model's behaviour and joins the actors.
        public void SetUp(ProductionBuilding building)
        {
            Id = GameMB.StateService.GetUniqueId();
            state.workId = building.Id;
            foreach (var m in MB.Settings.Automatons)
                if (m != null && m.Name == state.model) state.behaviour = m.behaviour;
            GameMB.ActorsService.Actors[Id] = this;
        }

        public void SetUpAutomatonBrain() { Brain = new ActorBrain(); }
    }
}

namespace Eremite.Characters.Villagers
{
    public enum VillagerLossType { Death, Leave, Event }

    public class Villager : Actor
    {
        public string Race { get; set; }
        public string Profession { get; set; }
        public bool IsDead { get; private set; }

        public void Die(VillagerLossType lossType, string reason, bool showNotification = true, float delay = 0f, SoundModel sound = null)
            => Remove();

        public UniTask DieAsync(VillagerLossType lossType, string reason, bool showNotification = true, float delay = 0f, SoundModel sound = null)
        {
            Remove();
            return UniTask.CompletedTask;
        }

        // Dead, and gone from the villagers service's race list.
        void Remove()
        {
            IsDead = true;
            var races = GameMB.VillagersService?.Races;
            if (Race != null && races != null && races.TryGetValue(Race, out var list)) list.Remove(this);
        }
    }
}
