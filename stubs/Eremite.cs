// Stand-in for the game's Eremite root namespace and Eremite.Controller* (not the real game): the MB /
// GameMB / SO bases whose static service properties read what the host put into Serviceable, the text
// table MB.GetText reads, the main controller holding the settings, the game controller and loader, and
// the copy action of the buildings input.
using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Controller;
using Eremite.Model;
using Eremite.Model.Configs;
using Eremite.Services;
using UnityEngine;

namespace Eremite
{
    public class MB : MonoBehaviour
    {
        public static SystemLanguage Language { get; set; } = SystemLanguage.English;
        public static readonly Dictionary<(SystemLanguage, string), string> Texts = new Dictionary<(SystemLanguage, string), string>();

        public static Settings Settings => MainController.Instance != null ? MainController.Instance.Settings : null;
        public static IMetaStateService MetaStateService => Serviceable.MetaStateService;
        public static IInputService InputService => Serviceable.InputService;
        public static InputConfig InputConfig => Settings?.inputConfig;

        // The text stored for the current language, else the English one, else the key itself.
        public static string GetText(string key)
        {
            if (key == null) return null;
            if (Texts.TryGetValue((Language, key), out var text)) return text;
            return Texts.TryGetValue((SystemLanguage.English, key), out text) ? text : key;
        }
    }

    public class GameMB : MB
    {
        public static IVillagersService VillagersService => Serviceable.VillagersService;
        public static ActorsService ActorsService => Serviceable.ActorsService;
        public static AutomatonsService AutomatonsService => Serviceable.AutomatonsService;
        public static IBuildingsService BuildingsService => Serviceable.BuildingsService;
        public static ConstructionService ConstructionService => Serviceable.ConstructionService;
        public static IGameBlackboardService GameBlackboardService => Serviceable.GameBlackboardService;
        public static MapService MapService => Serviceable.MapService;
        public static StateService StateService => Serviceable.StateService;
        public static IStorageService StorageService => Serviceable.StorageService;
    }

    public class SO : ScriptableObject
    {
        public static HostilityService HostilityService => Serviceable.HostilityService;
    }

    public static class VectorExtensions
    {
        // A map field (x, y) stands at world position (x, 0, y).
        public static Vector3 ToWorld(this Vector2Int field) => new Vector3(field.x, 0f, field.y);
    }
}

namespace Eremite.Controller
{
    public class MainController : MonoBehaviour
    {
        public static MainController Instance { get; set; }
        public Settings Settings { get; set; }
        public bool ServicesReady { get; private set; }

        void Awake() { Instance = this; }

        public void OnServicesReady() { ServicesReady = true; }
    }

    public class GameController : MonoBehaviour
    {
        public static bool IsGameActive { get; set; }

        public void StartGame() { IsGameActive = true; }
    }
}

namespace Eremite.Controller.Generator
{
    public class GameLoader
    {
        // A new game starts from a fresh game state unless one is already in place.
        public void SetUpInitialState()
        {
            if (Serviceable.StateService == null) Serviceable.StateService = new StateService();
        }
    }
}

namespace Eremite.Controller.Buildings
{
    public class BuildingsInputController : MonoBehaviour
    {
        public BuildingModel CopiedModel { get; private set; }

        // Copying a building picks its model for the next placement.
        public bool TryToCopy(Building building)
        {
            if (building == null || building.BuildingModel == null) return false;
            CopiedModel = building.BuildingModel;
            return true;
        }
    }
}
