// J22, J23: recipe and ingredient switch, run from the host on made-up game data.
using System.Linq;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Services;
using UnityEngine;

partial class Program
{
    static void RunRecipeSwitchJobs()
    {
        var settings = MainController.Instance.Settings;
        var (goods, storageService) = (settings.Goods, Serviceable.StorageService);
        const string reeds = "[Mat Raw] Reeds", grain = "[Food Raw] Grain", roots = "[Food Raw] Roots", clay = "[Mat Raw] Clay";
        settings.Goods = goods.Concat(new[] { reeds, grain, roots, clay }.Select(n =>
        {
            var g = Model<GoodModel>(n);
            g.icon = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero, 1f);
            g.icon.name = n + " icon";
            return g;
        })).ToArray();
        // The main warehouse holds roots, no grain; the granary holds 12 grain for hauling.
        var warehouse = new GameObject("J22 Warehouse").AddComponent<Storage>();
        warehouse.Goods.Add(roots, 10);
        var granary = new GameObject("Granary").AddComponent<Storage>();
        granary.BuildingState = new BuildingState { id = 502 };
        granary.Goods.Add(grain, 12);
        var service = new StorageService { Main = warehouse };
        service.Storages.Add(granary);
        Serviceable.StorageService = service;
        try
        {
            RecipeModel Recipe(string name, params Good[] set)
            {
                var r = Model<RecipeModel>(name);
                r.producedGood = new Good("[Product] " + name, 1);
                r.requiredGoods = new[] { set };
                return r;
            }
            // Each building has an active recipe short of reeds and idle ones; flour's set has grain
            // ticked and roots unticked.
            T Build<T>(string name, int id, params RecipeModel[] recipes) where T : ProductionBuilding
            {
                var model = Model<WorkshopModel>(name);
                model.recipes = recipes;
                var building = new GameObject(name).AddComponent<T>();
                var buildingState = building.CreateState();
                buildingState.id = id;
                building.SetUp(model, buildingState);
                var state = (WorkshopState)building.BuildingState;
                state.recipes[0].prio = 1;
                for (int i = 1; i < state.recipes.Count; i++)
                    (state.recipes[i].active, state.recipes[i].prio, state.recipes[i].lastPicked) = (false, 2, 4 * i);
                state.recipes[1].ingredients[0][1].allowed = false;
                state.ingredientsStorage.Add(roots, 4);
                return building;
            }

            // J22: the workshop switches to flour (prio 2, picked least recently) made from roots.
            var workshop = Build<Workshop>("Mill", 501, Recipe("Planks", new Good(reeds, 2)),
                Recipe("Flour", new Good(grain, 2), new Good(roots, 2)), Recipe("Bricks", new Good(clay, 2)));
            workshop.state.ingredientsStorage.Add(clay, 2);
            var flour = workshop.state.recipes[1];
            int next = workshop.GetNextRecipeIndex();
            bool haveGoods = workshop.HaveGoodsForAnyProduction(), hasAny = workshop.HasAnyIngredientFrom(flour.ingredients[0]);
            Good picked = workshop.GetIngredientFromSet(flour, 0);
            var ingredientSlot = new GameObject("Ingredient Slot").AddComponent<IngredientSlot>();
            ingredientSlot.state = flour.ingredients[0];
            var recipeSlot = new GameObject("Recipe Slot").AddComponent<WorkshopRecipeSlot>();
            recipeSlot.workshop = workshop;
            string panel = $"{ingredientSlot.GetIcon()?.name} x{ingredientSlot.GetCounter()} {ingredientSlot.GetGood()?.Name}, can start {recipeSlot.HasGoodsToStart(flour.ingredients[0])}";
            workshop.state.ingredientsStorage = new GoodsCollection();
            GoodRequest haul = workshop.GetBestGoodToObtain(5);
            System.Console.WriteLine($"J22 workshop: next recipe {next} ({workshop.state.recipes[next].model}), goods {haveGoods}, has any {hasAny}, "
                + $"ingredient {picked.name}; panel {panel}; empty storage hauls {haul.amount} {haul.good} from {haul.from} to {haul.to}; "
                + $"ticks {string.Join("/", flour.ingredients[0].Select(i => i.allowed))}");

            // J23: the blight post produces the idle purging fire from roots.
            var post = Build<BlightPost>("Blight Post", 503, Recipe("Blight Fuel", new Good(reeds, 2)),
                Recipe("Purging Fire", new Good(grain, 2), new Good(roots, 2)));
            var fire = post.state.recipes[1];
            haveGoods = post.HaveGoodsForAnyProduction();
            hasAny = post.HasAnyIngredientFrom(fire.ingredients[0]);
            picked = post.GetIngredientFromSet(fire, 0);
            WorkshopProductionState made = post.CreateRandomPossibleProduction(null);
            post.state.ingredientsStorage = new GoodsCollection();
            haul = post.GetBestGoodToObtain(5);
            System.Console.WriteLine($"J23 blight post: goods {haveGoods}, has any {hasAny}, ingredient {picked.name}; produces {made?.recipe} "
                + $"from {string.Join(", ", made?.ingredients.Select(g => g.amount + " " + g.name) ?? new string[0])}; "
                + $"empty storage hauls {haul.amount} {haul.good} from {haul.from} to {haul.to}");
        }
        finally
        {
            (settings.Goods, Serviceable.StorageService) = (goods, storageService);
        }
    }
}
