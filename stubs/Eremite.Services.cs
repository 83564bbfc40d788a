// Stand-in for the game's Eremite.Services (not the real game): Serviceable holds the service instances a
// host sets (GameMB, MB and SO read them from here), and each service answers from the state the host gave
// it or from the settings and game state: effects, reputation, meta rewards, perks, camps, content and
// shop, embark, stats and history, world state, resolve, villagers, storage, buildings, actors,
// automatons, input, blackboard events, hostility, map fields and sounds.
using System;
using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Characters.Villagers;
using Eremite.Model;
using Eremite.Model.Configs;
using Eremite.Model.Effects;
using Eremite.Model.Sound;
using Eremite.Model.State;
using Eremite.WorldMap;
using UnityEngine;

namespace Eremite.Services
{
    public class Serviceable
    {
        public static StateService StateService { get; set; }
        public static IStorageService StorageService { get; set; }
        public static IVillagersService VillagersService { get; set; }
        public static ActorsService ActorsService { get; set; }
        public static AutomatonsService AutomatonsService { get; set; }
        public static IBuildingsService BuildingsService { get; set; }
        public static ConstructionService ConstructionService { get; set; }
        public static GameContentService GameContentService { get; set; }
        public static IGameBlackboardService GameBlackboardService { get; set; }
        public static MapService MapService { get; set; }
        public static HostilityService HostilityService { get; set; }
        public static IMetaStateService MetaStateService { get; set; } = new MetaStateService();
        public static IInputService InputService { get; set; }
        public static SoundsManager SoundsManager { get; set; }
        public static SoundsConfig Sounds { get; set; } = new SoundsConfig();
    }

    public class StateService
    {
        public EffectsState Effects { get; set; } = new EffectsState();
        public HookedEffectsState HookedEffects { get; set; } = new HookedEffectsState();
        public int LastId { get; set; }
        public int GetUniqueId() => ++LastId;
    }

    public class EffectsService
    {
        public EffectsState Effects => Serviceable.StateService?.Effects;

        public float GetProfessionBonusSpeed(string profession)
            => profession != null && Effects.professionsBonusSpeed.TryGetValue(profession, out var bonus) ? bonus : 0f;

        public float GetInternalProductionRate(Building building) => 1f + Effects.productionSpeed;

        public float GetProductionRate(Building building, Actor actor, RecipeModel recipe) => 1f + Effects.productionSpeed;

        public int GetHearthMaxHP() => MB.Settings.blightConfig.hearthBaseHP + Effects.hearthBonusHP;

        public int GetHouseCapacity(House house) => ((house.BuildingModel as HouseModel)?.housingPlaces ?? 0) + Effects.housingBonus;

        public int GetHouseCapacity(HouseModel model) => model.housingPlaces + Effects.housingBonus;

        public int GetTradeRoutesAmount() => Effects.tradeRoutes;
    }

    public class ReputationService
    {
        public float penaltySpeed;
        public float GetReputationPenaltySpeed() => penaltySpeed;
    }

    public class ResolveService
    {
        public Dictionary<string, float> resolve = new Dictionary<string, float>();
        public float GetResolveFor(string race) => race != null && resolve.TryGetValue(race, out var r) ? r : 0f;
    }

    public class DailyService
    {
        public Dictionary<string, List<MetaCurrency>> rewards = new Dictionary<string, List<MetaCurrency>>();

        public List<MetaCurrency> GetRewardsFor(string difficulty)
            => difficulty != null && rewards.TryGetValue(difficulty, out var list) ? new List<MetaCurrency>(list) : new List<MetaCurrency>();
    }

    public class MetaEconomyService
    {
        public Dictionary<string, List<MetaCurrency>> currencies = new Dictionary<string, List<MetaCurrency>>();

        public List<MetaCurrency> GetCurrenciesFor(string model)
            => model != null && currencies.TryGetValue(model, out var list) ? new List<MetaCurrency>(list) : new List<MetaCurrency>();
    }

    public class PerksService
    {
        public List<PerkState> SortedPerks { get; set; } = new List<PerkState>();

        public void Sort() => SortedPerks.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
    }

    public class ResourcesService
    {
        public Dictionary<string, float> CampsMatrix { get; } = new Dictionary<string, float>();

        // Each camp model's reach, as the camps' gathering matrix is built from it.
        public void PrepareCampsMatrix()
        {
            CampsMatrix.Clear();
            foreach (var b in MB.Settings.Buildings)
                if (b is CampModel camp) CampsMatrix[camp.Name] = camp.maxDistance;
        }
    }

    public class GameContentService
    {
        HashSet<string> unlocked = new HashSet<string>();
        public ContentState State { get; set; }

        // The game's content starts from the unlocked meta content.
        public void OnLoading()
        {
            if (State == null) State = new ContentState { buildings = new List<string>(MetaStateService.Content.buildings) };
            CacheProperties();
        }

        public void CacheProperties() { unlocked = new HashSet<string>(State.buildings); }

        public bool IsUnlocked(BuildingModel building) => building != null && unlocked.Contains(building.Name);
    }

    public class ConstructionService
    {
        // The shop offers the unlocked buildings that have a construction category.
        public bool ShouldShowInShop(BuildingModel model)
            => model != null && !string.IsNullOrEmpty(model.category) && Serviceable.GameContentService != null && Serviceable.GameContentService.IsUnlocked(model);

        public Good[] GetConstructionCostFor(BuildingModel model) => model.requiredGoods != null ? (Good[])model.requiredGoods.Clone() : new Good[0];
    }

    public class MetaPerksService
    {
        public int GetBasePreparationPoints() => MB.Settings.embarkConfig.preparationPoints;
    }

    public interface IMetaStateService
    {
        ContentState Content { get; }
    }

    public class MetaStateService : IMetaStateService
    {
        public static ContentState Content { get; set; } = new ContentState();
        ContentState IMetaStateService.Content => Content;

        // Every unlocked building that is not essential is offered as an embark pick.
        public EmbarkBonusesState CreateEmbarkBonuses()
        {
            var state = new EmbarkBonusesState();
            foreach (var name in Content.buildings)
                if (!Content.essentialBuildings.Contains(name)) state.buildingsOptions.Add(new ConditionPickState { name = name, cost = 1 });
            return state;
        }
    }

    public class StatsService
    {
        public int wins;
        public int defeats;

        public void GameFinished(bool hasWon)
        {
            if (hasWon) wins++;
            else defeats++;
        }
    }

    public class GameHistoryCreator
    {
        public readonly List<bool> history = new List<bool>();
        public void SaveHistory(bool hasWon) => history.Add(hasWon);
    }

    public class CycleStateGameUpdater
    {
        public WorldState World = new WorldState();
        public int years;

        public void GameFinished(bool hasWon, string city)
        {
            AddFailedCity(hasWon, city);
            AddYears(1);
        }

        public void AddFailedCity(bool hasWon, string city)
        {
            if (!hasWon) World.failedCities.Add(city);
        }

        public void AddYears(int amount) { years += amount; }
    }

    public class WorldStateService
    {
        // Mends a loaded world state so that its lists exist.
        public WorldState FixState(WorldState state)
        {
            if (state != null && state.failedCities == null) state.failedCities = new List<string>();
            return state;
        }
    }

    public interface IVillagersService
    {
        Dictionary<string, List<Villager>> Races { get; }
        Villager GetVillager(int id);
        Villager GetDefaultProfessionVillager(string race, ProductionBuilding building);
        void ReleaseFromProfession(Villager villager, bool leaveWorkplace);
        void SetProfession(Villager villager, string profession, ProductionBuilding building, int workplace, bool joinWorkplace);
        Villager SpawnNewVillager(RaceModel race);
    }

    public class VillagersService : IVillagersService
    {
        public Dictionary<string, List<Villager>> Races { get; } = new Dictionary<string, List<Villager>>();

        static string DefaultProfession => MB.Settings?.DefaultProfession?.Name;

        public Villager GetVillager(int id)
        {
            foreach (var list in Races.Values)
                foreach (var v in list)
                    if (v != null && v.Id == id) return v;
            return null;
        }

        public Villager GetDefaultProfessionVillager(string race, ProductionBuilding building)
        {
            if (race == null || !Races.TryGetValue(race, out var list)) return null;
            return list.Find(v => v != null && v.Profession == DefaultProfession);
        }

        // Back to the default profession; with leaveWorkplace its seat in any building is freed.
        public void ReleaseFromProfession(Villager villager, bool leaveWorkplace)
        {
            if (leaveWorkplace)
                foreach (var b in GameMB.BuildingsService.Buildings.Values)
                    if (b is ProductionBuilding pb && pb.Workers != null)
                        for (int i = 0; i < pb.Workers.Length; i++)
                            if (pb.Workers[i] == villager.Id) pb.Workers[i] = 0;
            villager.Profession = DefaultProfession;
        }

        public void SetProfession(Villager villager, string profession, ProductionBuilding building, int workplace, bool joinWorkplace)
        {
            villager.Profession = profession;
            if (joinWorkplace && building != null) building.Join(workplace, villager);
        }

        public Villager SpawnNewVillager(RaceModel race)
        {
            var villager = new GameObject(race.Name).AddComponent<Villager>();
            villager.Id = GameMB.StateService.GetUniqueId();
            villager.Race = race.Name;
            villager.Profession = DefaultProfession;
            if (!Races.TryGetValue(race.Name, out var list)) Races[race.Name] = list = new List<Villager>();
            list.Add(villager);
            return villager;
        }
    }

    public interface IStorageService
    {
        Storage Main { get; }
        int GetAmount(string good);
        int GetAmountWithLimit(string good);
        IStorage GetLocalStorageWith(string good, Vector2 position, bool withLimit);
    }

    public class StorageService : IStorageService
    {
        public Storage Main { get; set; }
        public List<IStorage> Storages { get; } = new List<IStorage>();

        public int GetAmount(string good) => Main != null ? Main.Goods.GetAmount(good) : 0;
        public int GetAmountWithLimit(string good) => GetAmount(good);

        // The storage nearest to the position that holds the good.
        public IStorage GetLocalStorageWith(string good, Vector2 position, bool withLimit)
        {
            IStorage best = null;
            float bestDistance = float.MaxValue;
            foreach (var s in Storages)
            {
                if (s == null || s.GetAmountWithLimit(good) <= 0) continue;
                Vector2 d = s.Owner.EntranceCenter - position;
                float distance = d.x * d.x + d.y * d.y;
                if (distance < bestDistance) { best = s; bestDistance = distance; }
            }
            return best;
        }
    }

    public interface IBuildingsService
    {
        Dictionary<int, Building> Buildings { get; }
        Dictionary<int, House> Houses { get; }
        Dictionary<int, Decoration> Decorations { get; }
        Dictionary<int, Hearth> Hearths { get; }
        Hearth GetMainHearth();
        bool HasBuilding(int id);
    }

    public class BuildingsService : IBuildingsService
    {
        public Dictionary<int, Building> Buildings { get; } = new Dictionary<int, Building>();
        public Dictionary<int, House> Houses { get; } = new Dictionary<int, House>();
        public Dictionary<int, Decoration> Decorations { get; } = new Dictionary<int, Decoration>();
        public Dictionary<int, Hearth> Hearths { get; } = new Dictionary<int, Hearth>();
        public Hearth MainHearth { get; set; }

        public Hearth GetMainHearth() => MainHearth;
        public bool HasBuilding(int id) => Buildings.ContainsKey(id);
    }

    public class ActorsService
    {
        public Dictionary<int, Actor> Actors { get; } = new Dictionary<int, Actor>();
        public Actor GetActor(int id) => Actors.TryGetValue(id, out var actor) ? actor : null;
    }

    public class AutomatonsService
    {
        // A new automaton of the model, set up at the building: in a free workplace when it takes one,
        // else among the building's loose automatons.
        public Automaton SpawnNewAutomaton(AutomatonModel model, ProductionBuilding building)
        {
            var automaton = UnityEngine.Object.Instantiate(model.prefab);
            automaton.transform.position = building.Entrance;
            automaton.state.model = model.Name;
            automaton.SetUp(building);
            if (model.occupiesWorkplace) building.AddAutomaton(automaton);
            else building.AddLooseAutomaton(automaton.Id);
            automaton.SetUpAutomatonBrain();
            return automaton;
        }
    }

    public interface IInputService
    {
        bool IsTriggering(InputActionModel action);
    }

    public class InputService : IInputService
    {
        public HashSet<InputActionModel> Held { get; } = new HashSet<InputActionModel>();
        public bool IsTriggering(InputActionModel action) => Held.Contains(action);
    }

    public class Subject<T>
    {
        readonly List<Action<T>> observers = new List<Action<T>>();
        public void Subscribe(Action<T> observer) => observers.Add(observer);

        public void OnNext(T value)
        {
            foreach (var o in observers.ToArray()) o(value);
        }
    }

    public interface IGameBlackboardService
    {
        Subject<Workshop> OnRainpunkUnlocked { get; }
    }

    public class GameBlackboardService : IGameBlackboardService
    {
        public Subject<Workshop> OnRainpunkUnlocked { get; } = new Subject<Workshop>();
    }

    public class HostilityService
    {
        public int effectHostility;
        public void AddEffectHostility(int amount) { effectHostility += amount; }
    }

    public class MapService
    {
        public Dictionary<Vector2Int, object> Objects { get; } = new Dictionary<Vector2Int, object>();
        public bool IsFieldEmpty(Vector2Int field) => !Objects.ContainsKey(field);
    }

    public class SoundsManager
    {
        public List<SoundModel> Played { get; } = new List<SoundModel>();
        public void PlaySoundEffect(SoundModel sound) => Played.Add(sound);
    }
}
