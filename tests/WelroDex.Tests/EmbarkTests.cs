/*
 * Checks the embark patches: the preparation points written into the settings and returned by both
 * point getters, and which buildings, goods and effects the embark bonuses and the pick screen
 * offer. It also checks how the pick screen resizes its Picked list. These tests swap in their own
 * Settings, content state and pick cap, and a finally puts the originals back because all three
 * are shared statics.
 */
using System;
using System.Linq;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Services;
using Eremite.View.Menu.Pick;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace WelroDex.Tests
{
    public class EmbarkTests
    {
        /// <summary>
        /// Fetches a model and sets its public displayName field by reflection, so that two models
        /// can share one display name; every T used here must have that field.
        /// </summary>
        static T Named<T>(string name, string display) where T : ScriptableObject
        {
            var m = Game.Model<T>(name);
            typeof(T).GetField("displayName").SetValue(m, new LocaText(display));
            return m;
        }

        // J10: the points after services are ready and from both getters, the embark building options, and
        // the pick screen's cap, extra goods and effect offers (once over two Shows) and refreshed slots.
        [Fact]
        public void EmbarkGetsThePointsThePicksAndTheExtraOffers()
        {
            Game.Load();
            // The originals are kept here for the finally, which restores them even if an assert
            // fails.
            var (main, content, picks) = (MainController.Instance.Settings, MetaStateService.Content, FCConfig.EmbarkMaxPicks.Value);
            // The expected points are the configured value, whatever the settings held before.
            int points = FCConfig.EmbarkPreparationPoints.Value;
            var s = Game.Model<Settings>("Embark");
            var farm = Game.Model<FarmModel>("Herb Farm");
            // One farm, one camp and three plain buildings, all unlocked further down, so the
            // options show which kinds are left out.
            s.Buildings = new[] { farm, Game.Model<CampModel>("Herbalist Camp"), Game.Model<BuildingModel>("Smelter"), Game.Model<BuildingModel>("Brewery"), Game.Model<BuildingModel>("Kiln") };
            s.Goods = new[] { Named<GoodModel>("Dew", "Crystalized Dew"), Named<GoodModel>("Copper", "Copper Ore"), Named<GoodModel>("Wood", "Wood") };
            var farmBlueprint = Named<BaseBuildingEffectModel>("Farm Blueprint", "Herb Farm");
            ((BaseBuildingEffectModel)farmBlueprint).building = farm;
            // Two effects share the display name Insect Supply Line, and the blueprint points at
            // the farm.
            s.effects = new EffectModel[] { Named<CompositeEffectModel>("Insects", "Insect Supply Line"), Named<EffectModel>("Insects Plaque", "Insect Supply Line"), farmBlueprint };
            try
            {
                MainController.Instance.Settings = s;
                FCConfig.EmbarkMaxPicks.Value = 2;
                // The settings are set back to 3 before each getter, so each getter must bring in
                // the configured points on its own.
                s.embarkConfig.preparationPoints = 3;
                MainController.Instance.OnServicesReady();
                Assert.Equal(points, s.embarkConfig.preparationPoints);
                var screen = new GameObject("Screen").AddComponent<BuildingsPickScreen>();
                s.embarkConfig.preparationPoints = 3;
                Assert.Equal(points, screen.GetBasePreparationPoints());
                MetaStateService.Content = new ContentState { buildings = { "Herbalist Camp", "Smelter", "Herb Farm", "Brewery", "Kiln" } };
                s.embarkConfig.preparationPoints = 3;
                Assert.Equal(points, new MetaPerksService().GetBasePreparationPoints());

                MetaStateService.Content = new ContentState { buildings = { "Herbalist Camp", "Smelter", "Herb Farm", "Brewery", "Kiln" } };
                var state = new MetaStateService().CreateEmbarkBonuses();
                // The farm and the camp are left out of the building options, and the other three
                // stay in settings order.
                Assert.Equal(new[] { "Smelter", "Brewery", "Kiln" }, state.buildingsOptions.Select(o => o.name));
                // Three blueprint offers at cost 2: one for the farm, one for the camp and one for
                // a plain building.
                state.effectsOptions.Add(new ConditionPickState { name = "Farm Blueprint", cost = 2 });
                state.effectsOptions.Add(new ConditionPickState { name = "Herbalist Camp Blueprint", cost = 2 });
                state.effectsOptions.Add(new ConditionPickState { name = "Smelter Blueprint", cost = 2 });
                // maxInOffer 1 is below the configured cap of 2, and the two building slots
                // asserted below show that the cap wins.
                screen.maxInOffer = 1;
                screen.Show(state);
                // A second Show must not add the extra offers again.
                screen.Show(state);

                Assert.Equal(new[] { "Smelter", "Brewery" }, screen.buildingSlots);
                // Only two goods are offered, each at 10 units for a cost of 1, and Wood is not
                // among them.
                Assert.Equal(new[] { "Dew 10/1", "Copper 10/1" }, state.goodsOptions.Select(g => $"{g.name} {g.amount}/{g.cost}"));
                // Only the plain building's blueprint stays. Insects is added once at cost 1, and
                // Insects Plaque, which has the same display name, is not added.
                Assert.Equal(new[] { "Smelter Blueprint 2", "Insects 1" }, state.effectsOptions.Select(o => $"{o.name} {o.cost}"));
                Assert.Equal(new[] { "Dew", "Copper" }, screen.goodsSlots);
                Assert.Equal(new[] { "Smelter Blueprint", "Insects" }, screen.rewardsSlots);
            }
            finally
            {
                (MainController.Instance.Settings, MetaStateService.Content, FCConfig.EmbarkMaxPicks.Value) = (main, content, picks);
            }
        }

        // J10 layout: some frames after Show the Picked list has room for every configured pick above the
        // confirm button, with the columns and slot height from the inner grid, a grid on the list itself,
        // or (no grid) 9 columns and the first active child's height; its top edge stays where it was.
        [Theory]
        [InlineData("Content", 4, 20)]
        [InlineData("Picked", 5, 20)]
        [InlineData(null, 9, 9)]
        public void PickedListGrowsUntilEveryPickFitsAboveTheConfirmButton(string gridOn, int columns, int maxPicks)
        {
            Game.Load();
            int picks = FCConfig.EmbarkMaxPicks.Value;
            // Makes a child with a RectTransform first and then any extra components, parented
            // without keeping its world position.
            RectTransform Child(string name, Transform parent, params Type[] components)
            {
                var rt = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
                rt.SetParent(parent, false);
                return rt;
            }
            var root = new GameObject("Screen", typeof(RectTransform));
            // Picked sits under a Content below the screen root, and gridOn puts the grid on
            // Picked, on its inner Content, or nowhere.
            var picked = Child("Picked", Child("Content", root.transform), gridOn == "Picked" ? new[] { typeof(GridLayoutGroup) } : new Type[0]);
            picked.sizeDelta = new Vector2(400f, 150f);
            // The inner Content starts 30 below Picked and is 50 high, which is the 30 offset the
            // assert adds.
            var grid = Child("Content", picked, gridOn == "Content" ? new[] { typeof(GridLayoutGroup) } : new Type[0]);
            (grid.localPosition, grid.sizeDelta) = (new Vector3(0f, -30f, 0f), new Vector2(400f, 50f));
            var layout = (gridOn == "Picked" ? picked : grid).GetComponent<GridLayoutGroup>();
            if (layout != null)
                (layout.constraint, layout.constraintCount, layout.cellSize, layout.spacing) = (GridLayoutGroup.Constraint.FixedColumnCount, columns, new Vector2(40f, 46f), new Vector2(2f, 4f));
            var confirm = Child("ConfirmButton", picked);
            (confirm.anchoredPosition, confirm.sizeDelta) = (new Vector2(0f, 25f), new Vector2(160f, 30f));
            // The top edge in the parent is the anchored y plus the part of the height above the
            // pivot.
            float top = picked.anchoredPosition.y + picked.rect.height * (1f - picked.pivot.y);
            try
            {
                FCConfig.EmbarkMaxPicks.Value = maxPicks;
                root.AddComponent<BuildingsPickScreen>().Show(new EmbarkBonusesState());
                // The resize happens over later frames, so three frames run before anything is
                // measured.
                Frames.Step(3);
            }
            finally { FCConfig.EmbarkMaxPicks.Value = picks; }

            // Rows are rounded up: 20 picks in 4 columns give 5 rows, in 5 columns 4 rows, and 9
            // picks in 9 columns 1 row.
            int rows = (maxPicks + columns - 1) / columns;
            // The room above the confirm button is the height minus its centre at 25 and half its
            // height of 15, so 40 less than the list.
            float aboveConfirm = picked.rect.height - confirm.anchoredPosition.y - confirm.rect.height / 2f;
            Assert.True(picked.rect.height > 150f);
            // In the first case 30 + 5 x 50 = 280 must fit, so the list must grow to at least 320.
            Assert.True(30f + rows * 50f <= aboveConfirm, $"{rows} rows of 50 below 30 in {aboveConfirm}");
            Assert.Equal(top, picked.anchoredPosition.y + picked.rect.height * (1f - picked.pivot.y), 3);
        }
    }
}
