// Stand-in for the game's Eremite.View code (not the real game): the construction HUD's requests and
// planner (a host places a building with BuildingRequest.CreateBuilding/Place and drags a group request
// over fields with GroupRequest.Drag), the buildings panel, the embark pick screen, the radial menu and
// the prefab attribute, as the plug-in reads and patches them.
using System;
using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Model.State;
using UnityEngine;

namespace Eremite.View
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PrefabAttribute : Attribute
    {
        public readonly string path;

        // The resources path named by the type's [Prefab] attribute; null without one.
        public static string PrefabPath<T>() => (GetCustomAttribute(typeof(T), typeof(PrefabAttribute)) as PrefabAttribute)?.path;
    }
}

namespace Eremite.View.UI
{
    public class RadialMenu : MonoBehaviour
    {
        protected float slotsRadius = 100f;

        // Evenly round the ring, the first slot at the top.
        protected void PlaceOnRing(IReadOnlyList<Component> slots)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                float angle = i * Mathf.PI * 2f / slots.Count;
                if (slots[i].transform is RectTransform rt)
                    rt.anchoredPosition = new Vector2(Mathf.Sin(angle) * slotsRadius, Mathf.Cos(angle) * slotsRadius);
            }
        }
    }
}

namespace Eremite.View.HUD
{
    public interface IConstructionPlanner
    {
        bool IsAvaiable(int x, int y);
    }

    // A field can be planned when it is empty on the map and no other plan holds it.
    public class FieldsPlanner : IConstructionPlanner
    {
        public readonly HashSet<Vector2Int> reserved = new HashSet<Vector2Int>();

        public bool IsAvaiable(int x, int y)
        {
            var field = new Vector2Int(x, y);
            return !reserved.Contains(field) && GameMB.MapService.IsFieldEmpty(field);
        }
    }

    public interface IBuildingRequest : IDisposable { }

    public class BuildingRequest : IBuildingRequest
    {
        readonly IConstructionPlanner planner;
        readonly Action onFinished;

        public BuildingRequest(BuildingModel model, IConstructionPlanner planner, Action onFinished)
        {
            Model = model;
            this.planner = planner;
            this.onFinished = onFinished;
        }

        public BuildingModel Model { get; }

        // A new building of the model from its prefab, with a fresh state; the buildings service knows it
        // once it is placed (ManualPlacingFinished).
        public Building CreateBuilding(BuildingModel model)
        {
            Building building = UnityEngine.Object.Instantiate(model.prefab);
            BuildingState state = building.CreateState();
            state.id = GameMB.StateService.GetUniqueId();
            building.SetUp(model, state);
            return building;
        }

        // The request's building on the field, when the planner allows it there.
        public Building Place(Vector2Int field)
        {
            if (!planner.IsAvaiable(field.x, field.y)) return null;
            Building building = CreateBuilding(Model);
            building.SetPosition(field.ToWorld());
            building.ManualPlacingFinished();
            return building;
        }

        public void Dispose() => onFinished?.Invoke();
    }

    // A request that places its model on many fields in one drag.
    public abstract class GroupRequest : IBuildingRequest
    {
        readonly IConstructionPlanner planner;
        readonly Action onFinished;

        protected GroupRequest(IConstructionPlanner planner, Action onFinished)
        {
            this.planner = planner;
            this.onFinished = onFinished;
        }

        public abstract BuildingModel Model { get; }
        public abstract void Spawn(List<Vector2Int> positions);

        // Every field of the dragged rectangle that the planner allows, spawned at once.
        public void Drag(Vector2Int from, Vector2Int to)
        {
            var fields = new List<Vector2Int>();
            for (int x = Math.Min(from.x, to.x); x <= Math.Max(from.x, to.x); x++)
                for (int y = Math.Min(from.y, to.y); y <= Math.Max(from.y, to.y); y++)
                    if (planner.IsAvaiable(x, y)) fields.Add(new Vector2Int(x, y));
            Spawn(fields);
        }

        public void Dispose() => onFinished?.Invoke();
    }
}

namespace Eremite.View.HUD.Construction
{
    using Eremite.View.HUD;

    public class BuildingsPanel : MonoBehaviour
    {
        FieldsPlanner fieldsPlanner = new FieldsPlanner();
        IBuildingRequest current;
        public readonly List<BuildingModel> shown = new List<BuildingModel>();

        // The panel lists the buildings the shop shows.
        void Start()
        {
            shown.Clear();
            foreach (var b in MB.Settings.Buildings)
                if (b != null && GameMB.ConstructionService.ShouldShowInShop(b)) shown.Add(b);
        }

        public IBuildingRequest CreateRequest(BuildingModel model) => current = new BuildingRequest(model, fieldsPlanner, PlacingFinished);

        void PlacingFinished() => current = null;
    }
}

namespace Eremite.View.Menu.Pick
{
    // Shows an embark state: up to maxInOffer building offers, the goods offers and the effect offers.
    public class BuildingsPickScreen : MonoBehaviour
    {
        public int maxInOffer = 3;
        public readonly List<string> buildingSlots = new List<string>(), goodsSlots = new List<string>(), rewardsSlots = new List<string>();

        EmbarkBonusesState State { get; set; }

        public int GetBasePreparationPoints() => MB.Settings.embarkConfig.preparationPoints;

        // No bonus points come on top of the base in this stand-in.
        public int GetTotalPreparationPoints() => GetBasePreparationPoints();

        public void Show(EmbarkBonusesState state)
        {
            State = state;
            buildingSlots.Clear();
            foreach (var o in state.buildingsOptions)
                if (buildingSlots.Count < maxInOffer) buildingSlots.Add(o.name);
            UpdateGoodsOfferSlots();
            UpdateRewardsOfferSlots();
            gameObject.SetActive(true);
        }

        void UpdateGoodsOfferSlots()
        {
            goodsSlots.Clear();
            foreach (var o in State.goodsOptions) goodsSlots.Add(o.name);
        }

        void UpdateRewardsOfferSlots()
        {
            rewardsSlots.Clear();
            foreach (var o in State.effectsOptions) rewardsSlots.Add(o.name);
        }
    }
}
