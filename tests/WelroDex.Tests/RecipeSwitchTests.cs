using System;
using System.Linq;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Model;
using Eremite.Services;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J22, J23: the recipe and ingredient switch of workshops and blight posts. Each test gets the three
    // switches on, its own goods, main warehouse and a granary (building 90); all are put back afterwards.
    public class RecipeSwitchTests : IDisposable
    {
        const string Reeds = "Reeds", Grain = "Grain", Roots = "Roots", Clay = "Clay";
        readonly bool[] saved;
        readonly IStorageService savedStorage;
        readonly GoodModel[] savedGoods;
        readonly StorageService storages = new StorageService { Main = new GameObject("Main Warehouse").AddComponent<Storage>() };
        readonly Storage granary = new GameObject("Granary").AddComponent<Storage>();

        public RecipeSwitchTests()
        {
            Game.Load();
            saved = new[] { FCConfig.EnableRecipeAutoSwitch.Value, FCConfig.RecipeAutoSwitchHaulIngredients.Value, FCConfig.AutoSwitchIngredient.Value };
            Set(true, true, true);
            (savedStorage, savedGoods) = (Serviceable.StorageService, Game.Settings.Goods);
            Game.Settings.Goods = new[] { Reeds, Grain, Roots, Clay }.Select(n =>
            {
                var good = Game.Model<GoodModel>(n);
                good.icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero, 1f);
                return good;
            }).ToArray();
            granary.BuildingState = new BuildingState { id = 90 };
            storages.Storages.Add(granary);
            Serviceable.StorageService = storages;
        }

        public void Dispose()
        {
            Set(saved[0], saved[1], saved[2]);
            (Serviceable.StorageService, Game.Settings.Goods) = (savedStorage, savedGoods);
        }

        static void Set(bool recipeSwitch, bool haul, bool ingredientSwitch)
            => (FCConfig.EnableRecipeAutoSwitch.Value, FCConfig.RecipeAutoSwitchHaulIngredients.Value, FCConfig.AutoSwitchIngredient.Value)
                = (recipeSwitch, haul, ingredientSwitch);

        // Building 7 with one recipe ("Recipe i", making "Product i") per entry; each recipe has one set of the
        // goods named (2 each), a name starting with "-" is unticked.
        static T Build<T>(params (bool active, int prio, float lastPicked, string set)[] recipes) where T : ProductionBuilding
        {
            var model = Game.Model<WorkshopModel>(typeof(T).Name);
            model.recipes = recipes.Select((r, i) =>
            {
                var recipe = Game.Model<RecipeModel>("Recipe " + i);
                recipe.producedGood = new Good("Product " + i, 1);
                recipe.requiredGoods = new[] { r.set.Split(' ').Select(g => new Good(g.TrimStart('-'), 2)).ToArray() };
                return recipe;
            }).ToArray();
            var building = new GameObject(model.name).AddComponent<T>();
            var state = building.CreateState();
            state.id = 7;
            building.SetUp(model, state);
            for (int i = 0; i < recipes.Length; i++)
            {
                var rs = ((WorkshopState)state).recipes[i];
                (rs.active, rs.prio, rs.lastPicked) = (recipes[i].active, recipes[i].prio, recipes[i].lastPicked);
                string[] names = recipes[i].set.Split(' ');
                for (int k = 0; k < names.Length; k++) rs.ingredients[0][k].allowed = !names[k].StartsWith("-");
            }
            return building;
        }

        static (string, int, int, int) Haul(GoodRequest r) => (r.good, r.amount, r.from, r.to);

        // J22: no active recipe can start, so the best idle one (prio 2, least recently picked) is made, from the
        // unticked roots, and the panel shows roots; with an empty storage grain is hauled, at most 5.
        [Fact]
        public void WorkshopSwitchesToTheBestIdleRecipeAndAnUntickedIngredient()
        {
            var workshop = Build<Workshop>((true, 1, 0, Reeds), (false, 2, 4, Grain + " -" + Roots), (false, 2, 8, Clay));
            var flour = workshop.state.recipes[1];
            var set = flour.ingredients[0];
            set[1].good.amount = 3;
            workshop.state.ingredientsStorage.Add(Roots, 4);
            workshop.state.ingredientsStorage.Add(Clay, 2);
            storages.Main.Goods.Add(Roots, 10);
            granary.Goods.Add(Grain, 12);
            var slot = new GameObject("Ingredient Slot").AddComponent<IngredientSlot>();
            slot.state = set;
            var recipeSlot = new GameObject("Recipe Slot").AddComponent<WorkshopRecipeSlot>();
            recipeSlot.workshop = workshop;

            Assert.Equal(1, workshop.GetNextRecipeIndex());
            Assert.True(workshop.HaveGoodsForAnyProduction());
            Assert.True(workshop.HasAnyIngredientFrom(set));
            Assert.Equal(Roots, workshop.GetIngredientFromSet(flour, 0).name);
            Assert.Same(Game.Settings.GetGood(Roots).icon, slot.GetIcon());
            Assert.Equal("3", slot.GetCounter());
            Assert.Same(Game.Settings.GetGood(Roots), slot.GetGood());
            Assert.True(recipeSlot.HasGoodsToStart(set));
            workshop.state.ingredientsStorage = new GoodsCollection();
            Assert.Equal((Grain, 5, 90, 7), Haul(workshop.GetBestGoodToObtain(5)));
            Assert.Equal(new[] { true, false }, set.Select(i => i.allowed));
        }

        // J23: the blight post makes its idle recipe from the unticked roots and then hauls grain for it.
        [Fact]
        public void BlightPostProducesTheBestIdleRecipeFromAnUntickedIngredient()
        {
            var post = Build<BlightPost>((true, 1, 0, Reeds), (false, 1, 0, Grain + " -" + Roots));
            var fire = post.state.recipes[1];
            post.state.ingredientsStorage.Add(Roots, 2);
            granary.Goods.Add(Grain, 12);

            Assert.True(post.HaveGoodsForAnyProduction());
            Assert.True(post.HasAnyIngredientFrom(fire.ingredients[0]));
            Assert.Equal(Roots, post.GetIngredientFromSet(fire, 0).name);
            var made = post.CreateRandomPossibleProduction(null);
            Assert.Equal("Recipe 1", made.recipe);
            Assert.Equal(new[] { new Good(Roots, 2) }, made.ingredients);
            Assert.Equal((Grain, 5, 90, 7), Haul(post.GetBestGoodToObtain(5)));
            Assert.Equal(new[] { true, false }, fire.ingredients[0].Select(i => i.allowed));
        }

        // Idle recipes rank by prio, then by the least recent pick; on a full tie the later one wins.
        [Theory]
        [InlineData(new[] { 1, 2, 2 }, new[] { 0f, 5f, 3f }, 3)]
        [InlineData(new[] { 2, 1 }, new[] { 9f, 0f }, 1)]
        [InlineData(new[] { 1, 1 }, new[] { 4f, 4f }, 2)]
        public void IdleRecipesRankByPrioThenLeastRecentlyPicked(int[] prios, float[] lastPicked, int expected)
        {
            var workshop = Build<Workshop>(new[] { (true, 1, 0f, Reeds) }.Concat(prios.Select((p, i) => (false, p, lastPicked[i], Clay))).ToArray());
            workshop.state.ingredientsStorage.Add(Clay, 2);
            Assert.Equal(expected, workshop.GetNextRecipeIndex());
        }

        // Active recipes short of their ticked reeds are hauled for in rank order (prio, then least recently
        // picked, then list order), each with its unticked good from the granary.
        [Theory]
        [InlineData(1, 0f, 2, 9f, Roots)]
        [InlineData(2, 5f, 2, 3f, Roots)]
        [InlineData(2, 4f, 2, 4f, Grain)]
        public void ActiveRecipesAreHauledForInRankOrder(int prioA, float lastA, int prioB, float lastB, string expected)
        {
            var workshop = Build<Workshop>((true, prioA, lastA, Reeds + " -" + Grain), (true, prioB, lastB, Reeds + " -" + Roots));
            granary.Goods.Add(Grain, 12);
            granary.Goods.Add(Roots, 12);
            Assert.Equal((expected, 5, 90, 7), Haul(workshop.GetBestGoodToObtain(5)));
        }

        // Within a set a ticked good in stock elsewhere is asked for before an unticked one of higher priority;
        // the unticked one only when no ticked one is in stock.
        [Fact]
        public void ATickedGoodIsAskedForBeforeAnUntickedOne()
        {
            var set = new[] { new IngredientState { good = new Good(Roots, 2), allowed = false, priority = 3 }, new IngredientState { good = new Good(Grain, 2) } };
            granary.Goods.Add(Roots, 12);
            granary.Goods.Add(Grain, 3);
            var build = AccessTools.Method(typeof(Plugin), "FC_TryBuildRequestForSet");
            object[] args = { set, Vector2.zero, 5, 7, null, null };
            Assert.True((bool)build.Invoke(null, args));
            Assert.Equal((Grain, 3, 90, 7), Haul((GoodRequest)args[4]));
            granary.Goods.Remove(Grain, 3);
            Assert.True((bool)build.Invoke(null, args));
            Assert.Equal((Roots, 5, 90, 7), Haul((GoodRequest)args[4]));
        }

        // A recipe at its limit (that much of its product in the main warehouse) is passed over; with every idle
        // recipe at its limit the game's answer stands.
        [Theory]
        [InlineData(false, 2)]
        [InlineData(true, -1)]
        public void ARecipeAtItsLimitIsPassedOver(bool bothAtLimit, int expected)
        {
            var workshop = Build<Workshop>((true, 1, 0, Reeds), (false, 2, 0, Clay), (false, 1, 0, Clay));
            workshop.state.ingredientsStorage.Add(Clay, 2);
            workshop.state.recipes[1].limit = workshop.state.recipes[2].limit = 5;
            storages.Main.Goods.Add("Product 1", 5);
            if (bothAtLimit) storages.Main.Goods.Add("Product 2", 6);
            Assert.Equal(expected, workshop.GetNextRecipeIndex());
            Assert.Equal(!bothAtLimit, workshop.HaveGoodsForAnyProduction());
        }

        [Fact]
        public void HaulingSwitchedOffAsksForNothing()
        {
            FCConfig.RecipeAutoSwitchHaulIngredients.Value = false;
            granary.Goods.Add(Grain, 12);
            Assert.True(Build<Workshop>((true, 1, 0, Reeds), (false, 2, 0, Grain)).GetBestGoodToObtain(5).IsNone());
            Assert.True(Build<BlightPost>((true, 1, 0, Reeds), (false, 2, 0, Grain)).GetBestGoodToObtain(5).IsNone());
        }

        // An active recipe that can start, or no active recipe at all, leaves the game's answers.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnActiveRecipeThatCanStartOrNoneAtAllKeepsTheGameAnswer(bool activeCanStart)
        {
            var workshop = Build<Workshop>((activeCanStart, 1, 0, Clay), (false, 2, 0, Roots));
            var post = Build<BlightPost>((activeCanStart, 1, 0, Clay), (false, 2, 0, Roots));
            foreach (var storage in new[] { workshop.state.ingredientsStorage, post.state.ingredientsStorage })
            {
                storage.Add(Roots, 2);
                if (activeCanStart) storage.Add(Clay, 2);
            }
            Assert.Equal(activeCanStart ? 0 : -1, workshop.GetNextRecipeIndex());
            Assert.Equal(activeCanStart, workshop.HaveGoodsForAnyProduction());
            Assert.Equal(activeCanStart, post.HaveGoodsForAnyProduction());
            Assert.Equal(activeCanStart ? "Recipe 0" : null, post.CreateRandomPossibleProduction(null)?.recipe);
        }

        // With the recipe switch off every answer is the game's own. With only the ingredient switch off, the
        // ingredient answers are the game's, and only a recipe whose ticked goods are in stands in.
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void SwitchesOffLeaveTheGameAnswers(bool recipeSwitch, bool ingredientSwitch)
        {
            Set(recipeSwitch, true, ingredientSwitch);
            var workshop = Build<Workshop>((true, 1, 0, Reeds), (false, 2, 0, Grain + " -" + Roots), (false, 1, 0, Clay));
            var post = Build<BlightPost>((true, 1, 0, Reeds), (false, 2, 0, Grain + " -" + Roots), (false, 1, 0, Clay));
            foreach (var storage in new[] { workshop.state.ingredientsStorage, post.state.ingredientsStorage })
            {
                storage.Add(Roots, 2);
                storage.Add(Clay, 2);
            }
            storages.Main.Goods.Add(Roots, 10);
            var set = workshop.state.recipes[1].ingredients[0];
            var slot = new GameObject("Ingredient Slot").AddComponent<IngredientSlot>();
            slot.state = set;
            var recipeSlot = new GameObject("Recipe Slot").AddComponent<WorkshopRecipeSlot>();
            recipeSlot.workshop = workshop;

            Assert.Equal(recipeSwitch ? 2 : -1, workshop.GetNextRecipeIndex());
            Assert.Equal(recipeSwitch, workshop.HaveGoodsForAnyProduction());
            Assert.Equal(recipeSwitch ? "Recipe 2" : null, post.CreateRandomPossibleProduction(null)?.recipe);
            Assert.False(workshop.HasAnyIngredientFrom(set));
            Assert.False(post.HasAnyIngredientFrom(post.state.recipes[1].ingredients[0]));
            Assert.Null(workshop.GetIngredientFromSet(workshop.state.recipes[1], 0).name);
            Assert.Null(post.GetIngredientFromSet(post.state.recipes[1], 0).name);
            Assert.Same(Game.Settings.GetGood(Grain), slot.GetGood());
            Assert.False(recipeSlot.HasGoodsToStart(set));
            granary.Goods.Add(Grain, 12);
            workshop.state.ingredientsStorage = new GoodsCollection();
            post.state.ingredientsStorage = new GoodsCollection();
            Assert.Equal(recipeSwitch ? Grain : null, workshop.GetBestGoodToObtain(5).good);
            Assert.Equal(recipeSwitch ? Grain : null, post.GetBestGoodToObtain(5).good);
        }
    }
}
