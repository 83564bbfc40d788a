// Stand-in for the game's Eremite.Model namespaces and Eremite.WorldMap (not the real game): the
// settings a host fills with models (buildings, goods, effects, races, automatons) and looks them up by
// name; goods, texts, effects that record themselves in the game state when applied, the game and meta
// states, configs, sounds, the save-corruption task and the world map state.
using System;
using System.Collections.Generic;
using Eremite.Buildings;
using Eremite.Characters;
using Eremite.Characters.Automatons;
using Eremite.Model.Configs;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Services;
using UnityEngine;

namespace Eremite.Model
{
    public class Settings : ScriptableObject
    {
        public BuildingModel[] Buildings = new BuildingModel[0];
        public GoodModel[] Goods = new GoodModel[0];
        public EffectModel[] effects = new EffectModel[0];
        public RaceModel[] Races = new RaceModel[0];
        public AutomatonModel[] Automatons = new AutomatonModel[0];
        public ProfessionModel DefaultProfession;
        public EmbarkConfig embarkConfig = new EmbarkConfig();
        public BlightConfig blightConfig = new BlightConfig();
        public InputConfig inputConfig = new InputConfig();

        public BuildingModel GetBuilding(string name) => Array.Find(Buildings, b => b != null && b.Name == name);
        public EffectModel GetEffect(string name) => Array.Find(effects, e => e != null && e.Name == name);
        public GoodModel GetGood(string name) => Array.Find(Goods, g => g != null && g.Name == name);
        public GoodModel GetGood(Good good) => GetGood(good.name);
        public Sprite GetGoodIcon(string name) => GetGood(name)?.icon;
    }

    // A text by key; the text is the one MB.GetText finds for the current language.
    public class LocaText
    {
        public string key;
        public LocaText(string key) { this.key = key; }
        public string Text => MB.GetText(key);
    }

    public struct Good
    {
        public string name;
        public int amount;
        public Good(string name, int amount) { this.name = name; this.amount = amount; }
        public static Good None => default;
    }

    public class GoodModel : ScriptableObject
    {
        public LocaText displayName;
        public Sprite icon;
        public string Name => name;
    }

    public class GoodsCollection
    {
        public Dictionary<string, int> goods = new Dictionary<string, int>();
        public int GetAmount(string good) => good != null && goods.TryGetValue(good, out var a) ? a : 0;
        public bool Contains(string good, int amount) => good != null && goods.ContainsKey(good) && GetAmount(good) >= amount;
        public bool Contains(Good good) => Contains(good.name, good.amount);
        public void Add(string good, int amount) => goods[good] = GetAmount(good) + amount;

        public void Remove(string good, int amount)
        {
            int left = GetAmount(good) - amount;
            if (left > 0) goods[good] = left;
            else goods.Remove(good);
        }
    }

    public struct GoodRequest
    {
        public string good;
        public int amount;
        public int from;
        public int to;
        public GoodRequest(string good, int amount, int from, int to) { this.good = good; this.amount = amount; this.from = from; this.to = to; }
        public static GoodRequest None => default;
        public bool IsNone() => string.IsNullOrEmpty(good) || amount <= 0;
    }

    public class MetaCurrency
    {
        public string name;
        public int amount;
        public MetaCurrency(string name, int amount) { this.name = name; this.amount = amount; }
        public static MetaCurrency operator *(MetaCurrency c, float m) => new MetaCurrency(c.name, (int)Math.Round(c.amount * m, MidpointRounding.AwayFromZero));
    }

    public class RaceModel : ScriptableObject
    {
        public LocaText displayName;
        public Sprite icon;
        public Sprite roundIcon;
        public bool isActive;
        public int order;
        public string Name => name;
    }

    public class ProfessionModel : ScriptableObject
    {
        public ActorTaskType behaviour;
        public string Name => name;
    }

    public class NeedModel : ScriptableObject { }

    public enum EffectRarity { Legendary = 1 }

    public enum FieldType { Grass }

    public class EffectModel : ScriptableObject
    {
        public LocaText displayName;
        public LocaText description;
        public LocaText label;
        public Sprite icon;
        public EffectRarity rarity;
        public bool isPositive;
        public string Name => name;

        // Applying an effect records it among the perks of the game state.
        public virtual void Apply(EffectContextType contextType, string contextModel, int contextId)
        {
            var perks = Serviceable.StateService.Effects.perks;
            if (!perks.TryGetValue(Name, out var perk)) perks[Name] = perk = new PerkState { name = Name };
            perk.stacks++;
        }
    }
}

namespace Eremite.Model.Configs
{
    public class EmbarkConfig { public int preparationPoints; }

    public class BlightConfig { public int hearthBaseHP; }

    public class InputActionModel : ScriptableObject { }

    public class InputConfig
    {
        public InputActionModel InputModifierMore { get; } = new InputActionModel { name = "InputModifierMore" };
    }
}

namespace Eremite.Model.Effects
{
    public enum EffectContextType { None }

    public class HookedEffectModel : EffectModel
    {
        public string iconPath;

        // A hooked effect is recorded among the active hooked effects of the game state.
        public override void Apply(EffectContextType contextType, string contextModel, int contextId)
        {
            Serviceable.StateService.HookedEffects.activeEffects.Add(new HookedEffectState { model = Name });
        }
    }

    public class HookedEffectState { public string model; }

    public class HookedEffectsState
    {
        public List<HookedEffectState> activeEffects = new List<HookedEffectState>();
        public List<HookedEffectState> toAdd = new List<HookedEffectState>();
    }

    public class CompositeEffectModel : EffectModel { }

    public class BaseBuildingEffectModel : EffectModel { public BuildingModel building; }
}

namespace Eremite.Model.State
{
    public class PerkState
    {
        public string name;
        public int stacks;
    }

    public class EffectsState
    {
        public Dictionary<string, PerkState> perks = new Dictionary<string, PerkState>();
        public int hearthBonusHP;
        public Dictionary<string, float> professionsBonusSpeed = new Dictionary<string, float>();
        public float productionSpeed;
        public int housingBonus;
        public int tradeRoutes;
    }

    public class ContentState
    {
        public List<string> buildings = new List<string>();
        public List<string> essentialBuildings = new List<string>();
    }

    public class ConditionPickState
    {
        public string name;
        public int cost;
    }

    public class GoodPickState
    {
        public string name;
        public int amount;
        public int cost;
    }

    public class EmbarkBonusesState
    {
        public List<ConditionPickState> buildingsOptions = new List<ConditionPickState>();
        public List<ConditionPickState> effectsOptions = new List<ConditionPickState>();
        public List<GoodPickState> goodsOptions = new List<GoodPickState>();
        public List<ConditionPickState> rewardsPicked = new List<ConditionPickState>();
    }
}

namespace Eremite.Model.Sound
{
    public class SoundModel : ScriptableObject { }

    public class SoundsConfig
    {
        public SoundModel BuildingPlaced = new SoundModel { name = "BuildingPlaced" };
    }
}

namespace Eremite.Model.SaveSupport
{
    public enum SaveCorruptionDecision { Continue, Cancel }

    // What the player decides about a save whose modded part could not be read.
    public class SaveCorruptionTask
    {
        public string saveName;
        public string error;
        public SaveCorruptionDecision decision;
        public bool decided;
    }
}

namespace Eremite.WorldMap
{
    public class WorldState
    {
        public List<string> failedCities = new List<string>();
    }
}
