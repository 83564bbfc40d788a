// Stand-in for the ATS_API modding API (not the real API): builders that create a hooked effect model and
// an institution building model with their texts (stored in MB's text table per language), icon, rarity,
// category, footprint, cost and order; managers that add the new models to the game settings (at once
// when the settings exist, else on Tick); the goods helper; and the modded save manager's corruption
// task and its wait for the player's decision.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Eremite;
using Eremite.Buildings;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.SaveSupport;
using UnityEngine;

namespace ATS_API.Helpers
{
    public enum BuildingCategoriesTypes { Altar }

    public struct NameToAmount
    {
        public string name;
        public int amount;
        public NameToAmount(int amount, string name) { this.amount = amount; this.name = name; }
        public static implicit operator NameToAmount((int amount, string name) pair) => new NameToAmount(pair.amount, pair.name);
    }

    public static class GoodsTypesExtensions
    {
        public static GoodModel ToGoodModel(this string good) => MB.Settings?.GetGood(good);
    }

    internal static class ApiAssets
    {
        // The icon a builder names by path, read from the PNG file.
        internal static Sprite LoadIcon(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = Path.GetFileNameWithoutExtension(path);
            return sprite;
        }

        internal static void SetText(LocaText text, string value, SystemLanguage language) => MB.Texts[(language, text.key)] = value;

        // Appends the models missing from the settings array.
        internal static T[] AddMissing<T>(T[] array, List<T> models) where T : class
        {
            var list = new List<T>(array ?? new T[0]);
            foreach (var m in models)
                if (!list.Contains(m)) list.Add(m);
            return list.Count == (array?.Length ?? 0) ? array : list.ToArray();
        }
    }
}

namespace ATS_API.Effects
{
    using ATS_API.Helpers;

    public class HookedEffectBuilder
    {
        public HookedEffectModel EffectModel { get; }
        public int CornerstoneChance { get; private set; }
        public bool AvailableInAllBiomesAndSeasons { get; private set; }
        public int DrawLimit { get; private set; }

        public HookedEffectBuilder(string guid, string name, string iconPath)
        {
            EffectModel = ScriptableObject.CreateInstance<HookedEffectModel>();
            EffectModel.name = guid + "_" + name;
            EffectModel.displayName = new LocaText(EffectModel.name + "_displayName");
            EffectModel.description = new LocaText(EffectModel.name + "_description");
            EffectModel.label = new LocaText(EffectModel.name + "_label");
            EffectModel.iconPath = iconPath;
            EffectModel.icon = ApiAssets.LoadIcon(iconPath);
            EffectManager.NewEffects.Add(EffectModel);
            EffectManager.Tick();
        }

        public void SetPositive(bool positive) { EffectModel.isPositive = positive; }
        public void SetRarity(EffectRarity rarity) { EffectModel.rarity = rarity; }
        public void SetObtainedAsCornerstone(int chance) { CornerstoneChance = chance; }
        public void SetAvailableInAllBiomesAndSeasons() { AvailableInAllBiomesAndSeasons = true; }
        public void SetDrawLimit(int limit) { DrawLimit = limit; }
        public void SetLabel(string text, SystemLanguage language) => ApiAssets.SetText(EffectModel.label, text, language);
        public void SetDisplayName(string text, SystemLanguage language) => ApiAssets.SetText(EffectModel.displayName, text, language);
        public void SetDescription(string text, SystemLanguage language) => ApiAssets.SetText(EffectModel.description, text, language);
    }

    public static class EffectManager
    {
        internal static readonly List<EffectModel> NewEffects = new List<EffectModel>();

        public static void Tick()
        {
            var settings = MB.Settings;
            if (settings != null) settings.effects = ApiAssets.AddMissing(settings.effects, NewEffects);
        }
    }
}

namespace ATS_API.Buildings
{
    using System.Linq;
    using ATS_API.Helpers;

    public class InstitutionBuildingBuilder
    {
        public InstitutionModel BuildingModel { get; }

        public InstitutionBuildingBuilder(string guid, string name, string iconPath)
        {
            var model = ScriptableObject.CreateInstance<InstitutionModel>();
            model.name = guid + "_" + name;
            model.displayName = new LocaText(model.name + "_displayName");
            model.description = new LocaText(model.name + "_description");
            model.label = new LocaText(model.name + "_label");
            model.icon = ApiAssets.LoadIcon(iconPath);
            model.recipes = new InstitutionRecipeModel[0];
            model.workplaces = new WorkplaceModel[0];
            model.activeEffects = new InstitutionEffectModel[0];
            model.needsCache = new HashSet<NeedModel>();
            model.goodsCache = new HashSet<GoodModel>();
            BuildingModel = model;
            BuildingManager.NewBuildings.Add(model);
            BuildingManager.Sync();
        }

        public void SetCustomModel(GameObject prefab) { BuildingModel.prefab = prefab.GetComponent<Institution>(); }
        public void SetDisplayName(string text, SystemLanguage language) => ApiAssets.SetText(BuildingModel.displayName, text, language);
        public void SetDescription(string text, SystemLanguage language) => ApiAssets.SetText(BuildingModel.description, text, language);
        public void SetLabel(string text, SystemLanguage language) => ApiAssets.SetText(BuildingModel.label, text, language);
        public void SetCategory(BuildingCategoriesTypes category) { BuildingModel.category = category.ToString(); }

        public void SetFootPrint(int width, int height, FieldType fieldType)
        {
            BuildingModel.size = new Vector2Int(width, height);
            BuildingModel.fieldType = fieldType;
        }

        public void SetOrder(int order) { BuildingModel.order = order; }
        public void SetRequiredGoods(NameToAmount[] goods) { BuildingModel.requiredGoods = goods.Select(g => new Good(g.name, g.amount)).ToArray(); }
    }

    public static class BuildingManager
    {
        internal static readonly List<BuildingModel> NewBuildings = new List<BuildingModel>();

        public static void Tick() => Sync();

        // Puts the new building models into the game settings once they exist.
        internal static void Sync()
        {
            var settings = MB.Settings;
            if (settings != null) settings.Buildings = ApiAssets.AddMissing(settings.Buildings, NewBuildings);
        }
    }
}

namespace ATS_API.SaveLoading
{
    public static class ModdedSaveManagerService
    {
        public static SaveCorruptionTask CreateSaveCorruptionTask(string saveName, string error)
            => new SaveCorruptionTask { saveName = saveName, error = error };

        // Stepped by the caller (a coroutine) until the player has decided.
        public static IEnumerator WaitForDecision(SaveCorruptionTask task)
        {
            while (!task.decided) yield return null;
        }
    }
}
