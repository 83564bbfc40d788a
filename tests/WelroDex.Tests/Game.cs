// The loaded plug-in every test runs through: the loader's part (a GameObject gets the Plugin component,
// whose Awake binds the settings and applies the patches, once per test run) on made-up game data.
using System;
using System.IO;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Services;
using UnityEngine;
using WelroDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroDex.Tests
{
    static class Game
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "welrodex-tests-" + Environment.ProcessId);
        static Plugin plugin;

        public static Settings Settings => MainController.Instance.Settings;

        // The plug-in, loaded once like the loader does it, over the game's controller and services.
        public static Plugin Load()
        {
            if (plugin != null) return plugin;
            BepInEx.Paths.ConfigPath = ConfigFolder;
            new GameObject("MainController").AddComponent<MainController>().Settings = Model<Settings>("Settings");
            Serviceable.StateService = new StateService();
            Serviceable.BuildingsService = new BuildingsService();
            Serviceable.GameContentService = new GameContentService();
            Serviceable.HostilityService = new HostilityService();
            Serviceable.StorageService = new StorageService { Main = new GameObject("Main Warehouse").AddComponent<Eremite.Buildings.Storage>() };
            plugin = new GameObject("BepInEx").AddComponent<Plugin>();
            return plugin;
        }

        public static T Model<T>(string name) where T : ScriptableObject
        {
            var model = ScriptableObject.CreateInstance<T>();
            model.name = name;
            return model;
        }
    }
}
