// Example host: does the loader's part (a GameObject gets the Plugin component, whose Awake binds the
// settings and applies the patches) and the game's part on made-up game data (services ready, content
// loading, game start, some frames), then prints the log. Everything below runs on the stand-ins in stubs/.
using System;
using System.IO;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Services;
using UnityEngine;

BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

var settings = Model<Settings>("Settings");
settings.Goods = new[] { Model<GoodModel>("[Mat Raw] Wood"), Model<GoodModel>("[Valuable] Amber") };
settings.Buildings = new BuildingModel[]
{
    Model<HearthModel>("Ancient Hearth"), Model<CampModel>("Woodcutters Camp"), Model<RainCatcherModel>("Rain Catcher"),
    Model<TradingPostModel>("Trading Post"), Model<InstitutionModel>("Holy Temple"),
};
((HearthModel)settings.Buildings[0]).hubRange = 10f;
((CampModel)settings.Buildings[1]).maxDistance = 8f;
settings.Buildings[4].prefab = new GameObject("Holy Temple").AddComponent<Institution>();
settings.Buildings[4].icon = Sprite.Create(new Texture2D(2, 2), default, default, 100f);
settings.Buildings[4].icon.name = "Holy Temple icon";
new GameObject("MainController").AddComponent<MainController>().Settings = settings;

Serviceable.StateService = new StateService();
Serviceable.BuildingsService = new BuildingsService();
Serviceable.GameContentService = new GameContentService();
Serviceable.HostilityService = new HostilityService();
var warehouse = new GameObject("Main Warehouse").AddComponent<Storage>();
warehouse.Goods.Add("[Mat Raw] Wood", 40);
Serviceable.StorageService = new StorageService { Main = warehouse };

// The loader's part.
new GameObject("BepInEx").AddComponent<WelroDex.Plugin>();

// The game's part.
MainController.Instance.OnServicesReady();
Serviceable.GameContentService.OnLoading();
ATS_API.Buildings.BuildingManager.Tick();
new GameObject("GameController").AddComponent<GameController>().StartGame();
Frames.Step(5);

Console.WriteLine($"Wood in the main warehouse: {warehouse.Goods.GetAmount("[Mat Raw] Wood")}");
Console.WriteLine($"Hearth range: {((HearthModel)settings.Buildings[0]).hubRange}, camp distance: {((CampModel)settings.Buildings[1]).maxDistance}");

partial class Program
{
    static T Model<T>(string name) where T : ScriptableObject { var m = ScriptableObject.CreateInstance<T>(); m.name = name; return m; }
}
