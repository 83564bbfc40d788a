// Stand-in for the game's Eremite.Buildings code (not the real game): plain building models and the
// buildings the plug-in reads and patches (upgrades, workplaces, workshop and blight post recipes,
// storages, spawners), the production calculator, and their panels (Eremite.Buildings.UI, .UI.Rainpunk).
// A host makes a building with BuildingRequest.CreateBuilding (Eremite.View.HUD) or by SetUp on a
// component with a state from CreateState.
using System;
using System.Collections.Generic;
using System.Linq;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Model;
using UnityEngine;

namespace Eremite.Buildings
{
    public class BuildingModel : ScriptableObject
    {
        public LocaText displayName, description, label;
        public string category;
        public Sprite icon;
        public Vector2Int size = new Vector2Int(1, 1);
        public FieldType fieldType;
        public int order;
        public bool repeatable, movable;
        public Good[] requiredGoods = new Good[0];
        public WorkplaceModel[] workplaces = new WorkplaceModel[0];
        public BuildingLevelModel[] levels = new BuildingLevelModel[0];
        public Building prefab;
        public ProfessionModel Profession { get; set; }
        public string Name => name;
        public Building Prefab => prefab;
    }

    // One upgrade level: what it costs and how many upgrade paths it offers.
    public class BuildingLevelModel
    {
        public Good[] requiredGoods = new Good[0];
        public int options = 1;
    }

    public class WorkplaceModel { }
    public class HearthModel : BuildingModel { public float hubRange; }
    public class CampModel : BuildingModel { public float maxDistance; }
    public class RainCatcherModel : BuildingModel { }
    public class TradingPostModel : BuildingModel { }
    public class GathererHutModel : BuildingModel { }
    public class FishingHutModel : BuildingModel { }
    public class FarmModel : BuildingModel { }
    public class HouseModel : BuildingModel { public int housingPlaces; }
    public class DecorationTier : ScriptableObject { public int order; }
    public class DecorationModel : BuildingModel { public DecorationTier tier; }

    public class SpawnerModel : BuildingModel
    {
        public new Spawner prefab { get => (Spawner)base.prefab; set => base.prefab = value; }
    }

    public class RecipeModel : ScriptableObject
    {
        public Good producedGood;
        public Good[][] requiredGoods = new Good[0][];
        public string Name => name;
    }

    // Workshops and blight posts are made from this model: their recipes and the rainpunk unlock price.
    public class WorkshopModel : BuildingModel
    {
        public RecipeModel[] recipes = new RecipeModel[0];
        public Good rainpunkPrice;
    }

    public class InstitutionRecipeModel : ScriptableObject { }
    public class InstitutionEffectModel : ScriptableObject { }

    public class InstitutionModel : BuildingModel
    {
        public InstitutionRecipeModel[] recipes;
        public InstitutionEffectModel[] activeEffects;
        public HashSet<NeedModel> needsCache;
        public HashSet<GoodModel> goodsCache;
        public new Institution prefab { get => (Institution)base.prefab; set => base.prefab = value; }
    }

    public class BuildingState
    {
        public int id;
        public string model;
        public bool finished;
    }

    public class UpgradableBuildingState : BuildingState
    {
        public int level;
        public bool[][] upgrades;
        public float chanceForExtraProductionBonus;
    }

    public class ProductionBuildingState : UpgradableBuildingState
    {
        public int[] workers;
        public List<int> looseAutomatons = new List<int>();
    }

    public class WorkshopState : ProductionBuildingState
    {
        public List<WorkshopRecipeState> recipes = new List<WorkshopRecipeState>();
        public GoodsCollection ingredientsStorage = new GoodsCollection();
        public bool isSleeping, rainpunkUnlocked;
    }

    public class BlightPostState : WorkshopState { }

    public class SpawnerState : BuildingState
    {
        public int rotation;
        public Good[] cost;

        public SpawnerState(SpawnerModel model, int id, int rotation, Good[] cost)
        {
            this.model = model != null ? model.Name : null;
            this.id = id;
            this.rotation = rotation;
            this.cost = cost;
        }
    }

    public class WorkshopRecipeState
    {
        public string model;
        public bool active, isLimitLocal;
        public int prio, limit;
        public float lastPicked;
        public IngredientState[][] ingredients = new IngredientState[0][];
        public int[] lastPickedIngredients;
    }

    public class IngredientState
    {
        public Good good;
        public bool allowed = true;
        public int priority;
    }

    public class WorkshopProductionState
    {
        public string recipe;
        public int worker;
        public Good product;
        public Good[] ingredients;
    }

    public class BuildingIngredientsStorage { public GoodsCollection goods; }

    public interface IStorage
    {
        Building Owner { get; }
        int GetAmountWithLimit(string good);
    }

    public interface IWorkshop { BuildingIngredientsStorage IngredientsStorage { get; } }
    public interface ICollector { }

    public class Building : MonoBehaviour
    {
        public BuildingModel model;
        public BuildingState BuildingState { get; set; }
        public BuildingModel BuildingModel => model;
        public BuildingModel UpgradableModel => model;
        public UpgradableBuildingState UpgradableState => BuildingState as UpgradableBuildingState;
        public int Id => BuildingState != null ? BuildingState.id : 0;
        public Vector3 Entrance => transform.position;
        public Vector2 EntranceCenter => new Vector2(transform.position.x, transform.position.z);

        public virtual BuildingState CreateState() => new BuildingState();

        public virtual void SetUp(BuildingModel model, BuildingState state)
        {
            this.model = model;
            BuildingState = state;
            state.model = model.Name;
        }

        public void SetPosition(Vector3 position) => transform.position = position;

        // Placed by hand: the building takes its fields on the map and joins the buildings service.
        public void ManualPlacingFinished()
        {
            var origin = new Vector2Int((int)Math.Round(transform.position.x), (int)Math.Round(transform.position.z));
            for (int x = 0; x < Math.Max(1, model.size.x); x++)
                for (int y = 0; y < Math.Max(1, model.size.y); y++)
                    GameMB.MapService.Objects[new Vector2Int(origin.x + x, origin.y + y)] = this;
            Register();
        }

        internal void Register()
        {
            var bs = GameMB.BuildingsService;
            bs.Buildings[Id] = this;
            if (this is House h) bs.Houses[Id] = h;
            if (this is Decoration d) bs.Decorations[Id] = d;
            if (this is Hearth hearth) bs.Hearths[Id] = hearth;
        }

        public void FinishConstruction() => BuildingState.finished = true;
    }

    public class UpgradableBuilding : Building
    {
        static GoodsCollection MainGoods => GameMB.StorageService.Main.Goods;

        public override BuildingState CreateState() => new UpgradableBuildingState();

        public override void SetUp(BuildingModel model, BuildingState state)
        {
            base.SetUp(model, state);
            if (UpgradableState.upgrades == null)
                UpgradableState.upgrades = model.levels.Select(l => new bool[Math.Max(1, l.options)]).ToArray();
        }

        internal Good[] GetRequiredGoods(int level)
            => level >= 0 && level < model.levels.Length ? model.levels[level].requiredGoods : new Good[0];

        public int GetCurrentLevel() => UpgradableState.level;
        public bool IsMaxLevelReached() => UpgradableState.level >= model.levels.Length;
        public bool CanUpgrade() => !IsMaxLevelReached() && AllGoodsAvailableFor(UpgradableState.level);
        public bool AllGoodsAvailableFor(int level) => GetRequiredGoods(level).All(g => MainGoods.Contains(g));

        // Takes the level's goods from the main warehouse, each one the filter lets through.
        public void RemoveGoods(int level, Func<int, bool> shouldRemove)
        {
            Good[] goods = GetRequiredGoods(level);
            for (int i = 0; i < goods.Length; i++)
                if (shouldRemove == null || shouldRemove(i)) MainGoods.Remove(goods[i].name, goods[i].amount);
        }

        public void Upgrade(int level, int index)
        {
            if (!CanUpgrade()) return;
            RemoveGoods(level, null);
            GrantUpgrade(level, index);
            RiseLevel();
        }

        public void GrantUpgrade(int level, int index) => UpgradableState.upgrades[level][index] = true;
        void RiseLevel() => UpgradableState.level++;

        // The level's look is drawn from the state; a stand-in has nothing more to redraw.
        public void ShowUpgradesLevel() { }
    }

    public class ProductionBuilding : UpgradableBuilding
    {
        public ProductionBuildingState ProductionBuildingState => BuildingState as ProductionBuildingState;
        public int[] Workers => ProductionBuildingState?.workers;
        public string Profession => model != null && model.Profession != null ? model.Profession.Name : null;

        public override BuildingState CreateState() => new ProductionBuildingState();

        public override void SetUp(BuildingModel model, BuildingState state)
        {
            base.SetUp(model, state);
            if (Workers == null) ProductionBuildingState.workers = new int[model.workplaces.Length];
        }

        public bool IsWorkplaceFree(int index) => Workers[index] <= 0;

        public void Join(int index, Actor actor)
        {
            Workers[index] = actor.Id;
            if (actor is Automaton a) a.state.workId = Id;
        }

        public void AddAutomaton(Automaton automaton)
        {
            int free = Array.FindIndex(Workers, w => w <= 0);
            if (free >= 0) Join(free, automaton);
            else AddLooseAutomaton(automaton.Id);
        }

        public void AddLooseAutomaton(int id) => ProductionBuildingState.looseAutomatons.Add(id);
    }

    // The recipe rules workshops and blight posts share: a set is covered by an allowed ingredient in
    // the building's ingredient storage, a recipe starts when the building has an ingredient of each set
    // (its own HasAnyIngredientFrom) and takes each set's ingredient through its GetIngredientFromSet.
    static class RecipeRules
    {
        internal static void Fill(WorkshopState state, BuildingModel model)
        {
            if (state.recipes.Count > 0 || !(model is WorkshopModel wm)) return;
            foreach (var r in wm.recipes)
                state.recipes.Add(new WorkshopRecipeState
                {
                    model = r.Name,
                    active = true,
                    ingredients = r.requiredGoods.Select(set => set.Select(g => new IngredientState { good = g }).ToArray()).ToArray(),
                });
        }

        internal static bool HasAny(IngredientState[] set, GoodsCollection storage)
            => set != null && set.Any(i => i != null && i.allowed && storage.Contains(i.good));

        internal static bool CanStart(WorkshopRecipeState recipe, Func<IngredientState[], bool> hasAny)
            => recipe.ingredients.Length > 0 && recipe.ingredients.All(hasAny);

        internal static RecipeModel Model(BuildingModel model, WorkshopRecipeState recipe)
            => (model as WorkshopModel)?.recipes.FirstOrDefault(r => r != null && r.Name == recipe.model);

        // A limit counts the produced good in the main warehouse.
        internal static bool ReachedLimit(BuildingModel model, WorkshopRecipeState recipe)
        {
            RecipeModel m = Model(model, recipe);
            return recipe.limit > 0 && m != null && GameMB.StorageService.Main.Goods.GetAmount(m.producedGood.name) >= recipe.limit;
        }

        // The startable active recipe with the highest prio; -1 when none.
        internal static int Next(WorkshopState state, Func<WorkshopRecipeState, bool> reachedLimit, Func<IngredientState[], bool> hasAny)
        {
            int best = -1;
            for (int i = 0; i < state.recipes.Count; i++)
            {
                var r = state.recipes[i];
                if (!r.active || reachedLimit(r) || !CanStart(r, hasAny)) continue;
                if (best < 0 || r.prio > state.recipes[best].prio) best = i;
            }
            return best;
        }

        internal static int LastPicked(WorkshopRecipeState recipe, int index)
            => recipe.lastPickedIngredients != null && index < recipe.lastPickedIngredients.Length ? recipe.lastPickedIngredients[index] : -1;

        // The next allowed ingredient of the set in storage, going round from the last one picked.
        internal static Good Pick(WorkshopRecipeState recipe, int index, GoodsCollection storage)
        {
            IngredientState[] set = recipe.ingredients[index];
            int last = LastPicked(recipe, index);
            for (int step = 1; step <= set.Length; step++)
            {
                int i = ((last + step) % set.Length + set.Length) % set.Length;
                if (set[i] == null || !set[i].allowed || !storage.Contains(set[i].good)) continue;
                if (recipe.lastPickedIngredients == null || recipe.lastPickedIngredients.Length != recipe.ingredients.Length)
                    recipe.lastPickedIngredients = Enumerable.Repeat(-1, recipe.ingredients.Length).ToArray();
                recipe.lastPickedIngredients[index] = i;
                return set[i].good;
            }
            return Good.None;
        }

        // Asks another building's storage for an allowed ingredient of the first uncovered set of an
        // active recipe, at most maxAmount.
        internal static GoodRequest Request(Building building, WorkshopState state, int maxAmount, Func<WorkshopRecipeState, bool> reachedLimit)
        {
            if (state.isSleeping) return GoodRequest.None;
            foreach (var r in state.recipes.Where(r => r.active && !reachedLimit(r)).OrderByDescending(r => r.prio))
                foreach (var set in r.ingredients.Where(s => !HasAny(s, state.ingredientsStorage)))
                    foreach (var ing in set.Where(i => i != null && i.allowed))
                    {
                        IStorage storage = GameMB.StorageService.GetLocalStorageWith(ing.good.name, building.EntranceCenter, true);
                        if (storage == null || storage.Owner == null || storage.Owner.Id == building.Id) continue;
                        int amount = Math.Min(storage.GetAmountWithLimit(ing.good.name), maxAmount);
                        if (amount > 0) return new GoodRequest(ing.good.name, amount, storage.Owner.Id, building.Id);
                    }
            return GoodRequest.None;
        }

        // Starts a production of the recipe: one of each set's picked ingredient leaves the storage.
        internal static WorkshopProductionState Produce(WorkshopState state, RecipeModel recipe, Actor actor, Func<WorkshopRecipeState, int, Good> pick)
        {
            WorkshopRecipeState rs = state.recipes.First(r => r.model == recipe.Name);
            rs.lastPicked = Time.time;
            var used = new Good[rs.ingredients.Length];
            for (int i = 0; i < used.Length; i++)
            {
                used[i] = pick(rs, i);
                if (used[i].name != null) state.ingredientsStorage.Remove(used[i].name, used[i].amount);
            }
            return new WorkshopProductionState { recipe = recipe.Name, worker = actor != null ? actor.Id : 0, product = recipe.producedGood, ingredients = used };
        }
    }

    public class Workshop : ProductionBuilding, IWorkshop
    {
        public WorkshopState state { get => (WorkshopState)BuildingState; set => BuildingState = value; }
        public BuildingIngredientsStorage IngredientsStorage => new BuildingIngredientsStorage { goods = state.ingredientsStorage };

        public override BuildingState CreateState() => new WorkshopState();

        public override void SetUp(BuildingModel model, BuildingState state)
        {
            base.SetUp(model, state);
            RecipeRules.Fill(this.state, model);
        }

        public int GetNextRecipeIndex() => RecipeRules.Next(state, ReachedLimit, HasAnyIngredientFrom);
        public bool HaveGoodsForAnyProduction() => RecipeRules.Next(state, ReachedLimit, HasAnyIngredientFrom) >= 0;
        public GoodRequest GetBestGoodToObtain(int maxAmount) => RecipeRules.Request(this, state, maxAmount, ReachedLimit);
        public bool HasAnyIngredientFrom(IngredientState[] set) => RecipeRules.HasAny(set, state.ingredientsStorage);
        public Good GetIngredientFromSet(WorkshopRecipeState recipe, int index) => RecipeRules.Pick(recipe, index, state.ingredientsStorage);
        public int GetLastPickedIngredientFor(WorkshopRecipeState recipe, int index) => RecipeRules.LastPicked(recipe, index);
        public bool ReachedLimit(WorkshopRecipeState recipe) => RecipeRules.ReachedLimit(model, recipe);

        // Pays the model's price from the main warehouse, then unlocks and tells the blackboard.
        public void UnlockRainpunk()
        {
            Good price = (model as WorkshopModel)?.rainpunkPrice ?? Good.None;
            GoodsCollection main = GameMB.StorageService.Main.Goods;
            if (price.amount > 0)
            {
                if (!main.Contains(price)) return;
                main.Remove(price.name, price.amount);
            }
            state.rainpunkUnlocked = true;
            GameMB.GameBlackboardService.OnRainpunkUnlocked.OnNext(this);
        }
    }

    public class BlightPost : ProductionBuilding, IWorkshop
    {
        public BlightPostState state { get => (BlightPostState)BuildingState; set => BuildingState = value; }
        public BuildingIngredientsStorage IngredientsStorage => new BuildingIngredientsStorage { goods = state.ingredientsStorage };

        public override BuildingState CreateState() => new BlightPostState();

        public override void SetUp(BuildingModel model, BuildingState state)
        {
            base.SetUp(model, state);
            RecipeRules.Fill(this.state, model);
        }

        // One of the active recipes that can start, picked at random; null when none can.
        public WorkshopProductionState CreateRandomPossibleProduction(Actor actor)
        {
            var possible = state.recipes.Where(r => r.active && !ReachedLimit(r) && RecipeRules.CanStart(r, HasAnyIngredientFrom)).ToList();
            if (possible.Count == 0) return null;
            var pick = possible[Math.Min(possible.Count - 1, (int)(UnityEngine.Random.value * possible.Count))];
            return CreateSharedProduction(GetRecipeModel(pick), actor);
        }

        public bool HaveGoodsForAnyProduction() => RecipeRules.Next(state, ReachedLimit, HasAnyIngredientFrom) >= 0;
        public GoodRequest GetBestGoodToObtain(int maxAmount) => RecipeRules.Request(this, state, maxAmount, ReachedLimit);
        public bool HasAnyIngredientFrom(IngredientState[] set) => RecipeRules.HasAny(set, state.ingredientsStorage);
        public Good GetIngredientFromSet(WorkshopRecipeState recipe, int index) => RecipeRules.Pick(recipe, index, state.ingredientsStorage);
        public int GetLastPickedIngredientFor(WorkshopRecipeState recipe, int index) => RecipeRules.LastPicked(recipe, index);
        public bool ReachedLimit(WorkshopRecipeState recipe) => RecipeRules.ReachedLimit(model, recipe);
        public RecipeModel GetRecipeModel(WorkshopRecipeState recipe) => RecipeRules.Model(model, recipe);
        public WorkshopProductionState CreateSharedProduction(RecipeModel recipe, Actor actor) => RecipeRules.Produce(state, recipe, actor, GetIngredientFromSet);
    }

    public class Institution : ProductionBuilding { }
    public class House : UpgradableBuilding { }
    public class Decoration : Building { }
    public class Spawner : Building { }
    public class GathererHut : ProductionBuilding, ICollector { }
    public class FishingHut : ProductionBuilding, ICollector { }
    public class Farm : ProductionBuilding { }
    public class RainCatcher : ProductionBuilding { }

    public class Hearth : UpgradableBuilding
    {
        public override void SetUp(BuildingModel model, BuildingState state) => base.SetUp(model, state);
    }

    public class Camp : ProductionBuilding, ICollector
    {
        public override void SetUp(BuildingModel model, BuildingState state) => base.SetUp(model, state);
    }

    // A warehouse: its goods, counted for anyone who asks.
    public class Storage : Building, IStorage
    {
        public GoodsCollection Goods { get; set; } = new GoodsCollection();
        public Building Owner => this;
        public int GetAmount(string good) => Goods.GetAmount(good);
        public int GetAmountWithLimit(string good) => Goods.GetAmount(good);
    }

    public class ProductionCalculator
    {
        // 1, or 2 when an actor that can crit rolls below the building's extra chance.
        public int GetProductionMultiplier(Building building, RecipeModel recipe, Actor actor, float extraChance)
            => actor != null && actor.CanCritProduction && UnityEngine.Random.value < extraChance ? 2 : 1;

        // The share of the building's workplaces that are taken; 1 for a building without workplaces.
        public float GetProductionFactor(Building building)
        {
            int[] workers = (building as ProductionBuilding)?.Workers;
            return workers == null || workers.Length == 0 ? 1f : (float)workers.Count(w => w > 0) / workers.Length;
        }
    }
}

namespace Eremite.Buildings.UI
{
    using Eremite.View.UI;
    using UnityEngine.UI;

    public class BuildingPanel : MonoBehaviour
    {
        Building building;

        public void SetUpBuilding(Building building)
        {
            this.building = building;
            gameObject.SetActive(true);
        }
    }

    // Its goods row and "no goods" text are children it makes when it wakes (a prefab's parts).
    public class BuildingUpgradesPanel : MonoBehaviour
    {
        UpgradableBuilding building;
        HorizontalLayoutGroup goodsLayout;
        GameObject noGoodsText;

        void Awake()
        {
            if (goodsLayout == null) goodsLayout = Child("Goods").AddComponent<HorizontalLayoutGroup>();
            if (noGoodsText == null) noGoodsText = Child("NoGoods");
        }

        GameObject Child(string childName)
        {
            var go = new GameObject(childName, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return go;
        }

        public void Show(UpgradableBuilding building)
        {
            this.building = building;
            SetUpGoods();
            UpdateContent();
        }

        // The goods row shows when the next level costs goods, the "no goods" text otherwise.
        public void SetUpGoods()
        {
            bool any = building != null && building.GetRequiredGoods(building.GetCurrentLevel()).Length > 0;
            goodsLayout.gameObject.SetActive(any);
            noGoodsText.SetActive(!any);
        }

        void UpdateContent()
        {
            if (building != null) SetUpGoods();
        }

        void UpgradeClicked()
        {
            if (building != null) building.Upgrade(building.GetCurrentLevel(), 0);
        }
    }

    // A menu of race slots on a ring for one workplace of a building. The slots are the
    // RacesMenuSlot children the host built under it.
    public class RacesMenu : RadialMenu
    {
        ProductionBuilding building;
        int index;
        List<RacesMenuSlot> slots = new List<RacesMenuSlot>();

        public void SetUp(ProductionBuilding building, int index)
        {
            this.building = building;
            this.index = index;
            if (slots.Count == 0) slots.AddRange(GetComponentsInChildren<RacesMenuSlot>(true));
            var races = MB.Settings.Races.Where(r => r != null && r.isActive).OrderBy(r => r.order).ToList();
            for (int i = 0; i < slots.Count; i++) slots[i].SetUp(i < races.Count ? races[i] : null);
            PlaceOnRing(slots);
            gameObject.SetActive(true);
        }
    }

    // A race slot: children Content (with Mask/Icon, LeftTagIcon, RightTagIcon) and EmptyMarker.
    public class RacesMenuSlot : MonoBehaviour
    {
        Image leftTagIcon, rightTagIcon;
        public RaceModel race;

        public void SetUp(RaceModel race)
        {
            this.race = race;
            Transform content = transform.Find("Content");
            if (leftTagIcon == null) leftTagIcon = transform.Find("Content/LeftTagIcon")?.GetComponent<Image>();
            if (rightTagIcon == null) rightTagIcon = transform.Find("Content/RightTagIcon")?.GetComponent<Image>();
            Image icon = transform.Find("Content/Mask/Icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = race != null ? race.icon : null;
            if (content != null) content.gameObject.SetActive(race != null);
            transform.Find("EmptyMarker")?.gameObject.SetActive(race == null);
        }
    }

    // Shows the set's first allowed ingredient.
    public class IngredientSlot : MonoBehaviour
    {
        public IngredientState[] state;

        IngredientState Shown => state.FirstOrDefault(i => i != null && i.allowed) ?? state.FirstOrDefault();

        public Sprite GetIcon() => MB.Settings.GetGoodIcon(Shown.good.name);
        public string GetCounter() => Shown.good.amount.ToString();
        public GoodModel GetGood() => MB.Settings.GetGood(Shown.good);
    }

    public class WorkshopRecipeSlot : MonoBehaviour
    {
        public IWorkshop workshop;

        public bool HasGoodsToStart(IngredientState[] set)
            => set != null && set.Any(i => i != null && i.allowed && workshop.IngredientsStorage.goods.Contains(i.good));
    }
}

namespace Eremite.Buildings.UI.Rainpunk
{
    using TMPro;

    public class BuildingRainpunkPanel : MonoBehaviour
    {
        public TMP_Text unlockCounter;
        public Workshop workshop;

        // e.g. "Unlock (3 Parts)": the price of the workshop's model with the good's display name.
        public void SetUpUnlockPrice()
        {
            Good price = (workshop.model as WorkshopModel)?.rainpunkPrice ?? Good.None;
            string good = MB.Settings.GetGood(price)?.displayName?.Text ?? price.name;
            unlockCounter.text = "Unlock (" + price.amount + " " + good + ")";
        }
    }
}
