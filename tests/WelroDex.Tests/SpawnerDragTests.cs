using Eremite;
using Eremite.Buildings;
using Eremite.Model;
using Eremite.Services;
using Eremite.View.HUD;
using Eremite.View.HUD.Construction;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WelroDex.Tests
{
    // J17: the named spawners are placed by dragging over every empty field.
    public class SpawnerDragTests
    {
        BuildingsPanel panel = new GameObject("Buildings Panel").AddComponent<BuildingsPanel>();
        FieldsPlanner Planner => Traverse.Create(panel).Field("fieldsPlanner").GetValue<FieldsPlanner>();

        public SpawnerDragTests()
        {
            Game.Load();
            Serviceable.StateService ??= new StateService();
            Serviceable.BuildingsService = new BuildingsService();
            Serviceable.ConstructionService = new ConstructionService();
            Serviceable.MapService = new MapService();
            Serviceable.SoundsManager = new SoundsManager();
        }

        static T Spawner<T>(string name, string display = null) where T : BuildingModel
        {
            var model = Game.Model<T>(name);
            model.displayName = new LocaText(display ?? name);
            if (model is SpawnerModel spawner) spawner.prefab = new GameObject(name).AddComponent<Spawner>();
            return model;
        }

        // A 3x3 drag over one built field places 8 spawners, one on a field another plan holds: such fields
        // are allowed during the drag only; ending it closes the panel's placing. A house gets the panel's own request.
        [Fact]
        public void ADragPlacesTheSpawnerOnEveryEmptyField()
        {
            Serviceable.MapService.Objects[new Vector2Int(1, 1)] = "built";
            Planner.reserved.UnionWith(new[] { new Vector2Int(0, 2), new Vector2Int(3, 0) });
            var request = panel.CreateRequest(Spawner<SpawnerModel>("Biome Grass Spawner"));
            Assert.IsType<Plugin.SpawnerGroupRequest>(request);
            Assert.True(Planner.IsAvaiable(3, 0));
            Assert.False(Planner.IsAvaiable(1, 1));

            ((GroupRequest)request).Drag(new Vector2Int(0, 0), new Vector2Int(2, 2));
            Assert.Equal(8, Serviceable.BuildingsService.Buildings.Count);
            Assert.Equal(9, Serviceable.MapService.Objects.Count);
            Assert.Single(Serviceable.SoundsManager.Played);
            request.Dispose();
            Assert.False(Planner.IsAvaiable(3, 0));
            Assert.Null(Traverse.Create(panel).Field("current").GetValue());
            Assert.IsType<BuildingRequest>(panel.CreateRequest(Spawner<HouseModel>("Shelter")));
        }

        // Named spawners (any case) and spawners whose display name has a keyword drag; other spawners and a
        // non-spawner with the name don't.
        [Theory]
        [InlineData("biome grass spawner", null, true, true)]
        [InlineData("Soil Spawner", "肥沃的土壤", true, true)]
        [InlineData("Moss Spawner", "Moss", true, false)]
        [InlineData("Biome Grass Spawner", null, false, false)]
        public void OnlyTheNamedSpawnersGetTheDragRequest(string name, string display, bool spawner, bool drags)
        {
            var model = spawner ? (BuildingModel)Spawner<SpawnerModel>(name, display) : Spawner<HouseModel>(name, display);
            Assert.Equal(drags, panel.CreateRequest(model) is Plugin.SpawnerGroupRequest);
        }

        // One drag places at most 400 spawners.
        [Fact]
        public void ADragPlacesAtMost400()
        {
            var request = (GroupRequest)panel.CreateRequest(Spawner<SpawnerModel>("Biome Grass Spawner"));
            request.Drag(new Vector2Int(0, 0), new Vector2Int(20, 19));
            Assert.Equal(400, Serviceable.BuildingsService.Buildings.Count);
            request.Dispose();
        }

        // The next request ends the free-field rule even when the drag was never disposed.
        [Fact]
        public void AnotherRequestEndsTheFreeFieldRule()
        {
            Planner.reserved.Add(new Vector2Int(3, 3));
            panel.CreateRequest(Spawner<SpawnerModel>("Biome Grass Spawner"));
            panel.CreateRequest(Spawner<HouseModel>("Shelter"));
            Assert.False(Planner.IsAvaiable(3, 3));
        }
    }
}
