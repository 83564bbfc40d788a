using BepInEx.Configuration;

namespace WelroDex;

/// <summary>
/// Holds every setting of the mod. Entries stay null until Init has run, so reading any Value
/// earlier throws.
/// Static holders for every tunable. Each field stays null until Init binds it, so any code reading
/// .Value must run after Init.
/// </summary>
public static class FCConfig
{
    // --- Difficulty: gameplay -----------------------------------------------------

    /// <summary>Hostility added at the start of every game. Negative values calm the forest; 0 keeps vanilla.</summary>
    public static ConfigEntry<int> StartHostility;

    /// <summary>The Queen's impatience growth rate is multiplied by this. Stock 1.0.</summary>
    public static ConfigEntry<float> ImpatienceMultiplier;

    /// <summary>Flat walk-speed bonus for villagers whose profession is Woodcutter. Stock 0.</summary>
    public static ConfigEntry<float> WoodcutterWalkBonus;

    /// <summary>Production-rate multiplier for buildings owned by a Woodcutter. Stock 1.0.</summary>
    public static ConfigEntry<float> WoodcutterWorkMultiplier;

    /// <summary>Currency earned after a daily run is multiplied by this. Stock 1.0.</summary>
    public static ConfigEntry<float> DailyRewardMultiplier;

    /// <summary>Currency earned after a regular run is multiplied by this. Stock 1.0.</summary>
    public static ConfigEntry<float> RegularRewardMultiplier;

    /// <summary>Population capacity of every housing building is multiplied by this. Stock 1.</summary>
    public static ConfigEntry<int> HouseCapacityMultiplier;

    /// <summary>When true, every decorative building grants extra corruption resistance per footprint tile.</summary>
    public static ConfigEntry<bool> EnableDecorationResistance;

    /// <summary>Corruption resistance gained per Ancient Hearth upgrade level is multiplied by this. Stock game: 150 per level.</summary>
    public static ConfigEntry<int> HearthUpgradeBonusMultiplier;

    /// <summary>Corruption resistance each green (common) decoration tile adds while inside a hearth's range. Stock 50.</summary>
    public static ConfigEntry<int> DecorationGreenPerTile;

    /// <summary>Corruption resistance each blue (rare) decoration tile adds while inside a hearth's range. Stock 150.</summary>
    public static ConfigEntry<int> DecorationBluePerTile;

    /// <summary>Corruption resistance each gold (legendary) decoration tile adds while inside a hearth's range. Stock 300.</summary>
    public static ConfigEntry<int> DecorationGoldPerTile;

    /// <summary>Gathering buildings (camps, fishing huts, farms, rain collectors) produce this many times more while the Ancient Hearth is at level 1.</summary>
    public static ConfigEntry<int> HearthLevel1ProductionMultiplier;

    /// <summary>Gathering buildings produce this many times more while the Ancient Hearth is at level 2.</summary>
    public static ConfigEntry<int> HearthLevel2ProductionMultiplier;

    /// <summary>Gathering buildings produce this many times more while the Ancient Hearth is at level 3.</summary>
    public static ConfigEntry<int> HearthLevel3ProductionMultiplier;

    /// <summary>Resolve added to ALL races per green (common) decoration tile. Stock 1.</summary>
    public static ConfigEntry<int> DecorationGreenResolvePerTile;

    /// <summary>Resolve added to ALL races per blue (rare) decoration tile. Stock 2.</summary>
    public static ConfigEntry<int> DecorationBlueResolvePerTile;

    /// <summary>Resolve added to ALL races per gold (legendary) decoration tile. Stock 3.</summary>
    public static ConfigEntry<int> DecorationGoldResolvePerTile;

    // --- Coverage: gameplay ------------------------------------------------------

    /// <summary>Coverage radius of all Hearths is multiplied by this. Stock 1.</summary>
    public static ConfigEntry<float> HearthRangeMultiplier;

    /// <summary>Gathering radius of all Woodcutter Camps is multiplied by this. Stock 1.</summary>
    public static ConfigEntry<float> CampRangeMultiplier;

    // --- Robot: gameplay ---------------------------------------------------------

    /// <summary>Automaton output is multiplied by this. Stock 1.</summary>
    public static ConfigEntry<int> RobotProductionMultiplier;

    /// <summary>Automaton production speed is multiplied by this. Stock 1.</summary>
    public static ConfigEntry<float> RobotProductionRateMultiplier;

    /// <summary>How many Pipes are consumed to deploy ONE automaton. Stock 2.</summary>
    public static ConfigEntry<int> RobotDeployPartsCost;

    // --- Trade routes: gameplay --------------------------------------------------

    /// <summary>Maximum simultaneous trade routes. Stock 3.</summary>
    public static ConfigEntry<int> MaxTradeRoutes;

    // --- Embark: gameplay ----------------------------------------------------

    /// <summary>Preparation points available before launching a game. Stock 10.</summary>
    public static ConfigEntry<int> EmbarkPreparationPoints;

    /// <summary>Base limit on embark bonuses the player may pick at once (stock 9).</summary>
    public static ConfigEntry<int> EmbarkMaxPicks;

    // --- Warehouse: gameplay -------------------------------------------------

    /// <summary>At game start, every item already in the main warehouse is topped up to at least this amount.</summary>
    public static ConfigEntry<int> WarehouseTopUpTarget;

    // --- Recipes: gameplay ---------------------------------------------------

    /// <summary>When a recipe-run building has no ingredients for any enabled recipe, switch to another recipe of the same building that has them.</summary>
    public static ConfigEntry<bool> EnableRecipeAutoSwitch;

    /// <summary>Haulers may then bring the ingredients of the temporarily chosen recipe. When off, a recipe is only used if its ingredients already sit inside the building free of charge.</summary>
    public static ConfigEntry<bool> RecipeAutoSwitchHaulIngredients;

    /// <summary>Inside one recipe's ingredient set (e.g. flour = grain/roots/algae/mushroom), when every ticked candidate is out of stock, fall back to another candidate the building really has.</summary>
    public static ConfigEntry<bool> AutoSwitchIngredient;

    // --- Copy: gameplay ------------------------------------------------------

    /// <summary>Shift-duplicating a building also copies the source's recipe settings onto the new building.</summary>
    public static ConfigEntry<bool> SuperCopyRecipes;

    /// <summary>Shift-duplicating a building staffs the finished copy with the same races per workplace.</summary>
    public static ConfigEntry<bool> SuperCopyWorkers;

    /// <summary>Shift-duplicating a building also copies its upgrade level and picked branches, free of charge.</summary>
    public static ConfigEntry<bool> SuperCopyUpgrades;

    /// <summary>Shift-duplicating a building rebuilds its automaton workplaces with the same model.</summary>
    public static ConfigEntry<bool> SuperCopyRobots;

    /// <summary>Whether a copied automaton still costs the deployment parts (pipes).</summary>
    public static ConfigEntry<bool> RobotCopyCostsParts;

    /// <summary>When idle villagers of a race run short, allow reassigning ones already working elsewhere.</summary>
    public static ConfigEntry<bool> CopyWorkersReassign;

    /// <summary>
    /// Call once per load with the plugin's ConfigFile. Bind returns the value already saved in the
    /// file when that section and key exist, so the defaults below only seed a fresh file. Renaming
    /// a section or key string orphans values players have already set. Each description holds
    /// Chinese text, a newline, then English.
    /// The section and key strings identify each entry in the BepInEx config file. Renaming one
    /// starts a fresh entry at its default and drops the value a user saved.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        // Negative values lower the starting hostility, positive ones raise it, and 0 leaves it
        // unchanged.
        // The default is negative, so by default every game starts with the forest calmer rather
        // than more hostile.
        StartHostility = config.Bind(
            "Hostility 敌意", "Start Hostility 开局敌意", -1337,
            "每局开始时为森林增加的敌意值，负数为压制敌意，正值会增加敌意。\nHostility added at the start of every game (negative = calm the forest).");

        // Values below 1 slow impatience growth. At 0.5 it would grow half as fast.
        // Values below 1 slow impatience. The default of 0.1337 makes it grow at roughly 13
        // percent of the normal rate.
        ImpatienceMultiplier = config.Bind(
            "Impatience 急躁", "Impatience Rate Multiplier 女王急躁成长倍率", 0.1337f,
            "女王急躁值的增长速度乘以此倍率，数值越小急躁涨得越慢。\nHow much the Queen's impatience growth rate is multiplied by.");

        // This is a flat addition rather than a multiplier, so it adds the same amount whatever
        // the base speed.
        WoodcutterWalkBonus = config.Bind(
            "Woodcutter 伐木工", "Walk Speed Bonus 行走速度加成", 13.37f,
            "伐木工职业村民的行走速度固定加成值。\nFlat walking speed bonus for woodcutter-profession villagers.");

        // This shares its section with the walk bonus. Keys only need to be unique inside one
        // section.
        WoodcutterWorkMultiplier = config.Bind(
            "Woodcutter 伐木工", "Work Rate Multiplier 工作速度倍率", 13.37f,
            "伐木工职业建筑的生产速度倍率。\nProduction rate multiplier for woodcutter-profession buildings.");

        DailyRewardMultiplier = config.Bind(
            "Rewards 结算奖励", "Daily Run Reward Multiplier 每日局奖励倍率", 13.37f,
            "完成每日局后获得货币的倍率。\nMultiplies currency earned after completing a daily run.");

        RegularRewardMultiplier = config.Bind(
            "Rewards 结算奖励", "Regular Run Reward Multiplier 常规局奖励倍率", 13.37f,
            "完成常规局后获得货币的倍率。\nMultiplies currency earned after completing a regular run.");

        // This is an int, so only whole multiples are possible. At 10, a house holding 2 villagers
        // would hold 20.
        HouseCapacityMultiplier = config.Bind(
            "Housing 住房", "House Capacity Multiplier 住房容量倍率", 10,
            "所有住房建筑的人口容量乘以此倍率。\nMultiplies the population capacity of every housing building.");

        // With the stock 150 per level and this default of 10, each upgrade level grants 1500, so
        // three levels give 4500.
        // With the game's 150 per level from the description, the default of 10 gives 1500
        // resistance per hearth level.
        HearthUpgradeBonusMultiplier = config.Bind(
            "Hearth 火塘", "Upgrade Bonus Multiplier 升级抗性倍率", 10,
            "火塘每升一级获得的腐蚀抗性乘以此倍率，游戏原版每级为 150。\nMultiplies the corruption resistance gained per hearth upgrade level (game default is 150 per level).");

        // Resistance scales with footprint: a 2×2 decoration counts as 4 tiles.
        EnableDecorationResistance = config.Bind(
            "Hearth 火塘", "Decoration Grants Resistance 装饰建筑提供抗性", true,
            "设为 true 时，装饰类建筑会按占地格数提供额外腐蚀抗性。\nIf true, decorative buildings add corruption resistance based on their footprint.");

        // Tile count times rate: a 2×2 green decoration inside a hearth's range adds 4 × 50 = 200.
        // Per-tile values scale with footprint, so a 2x2 gold decoration at the default 300 adds
        // 1200 resistance. The description ties all three to EnableDecorationResistance being
        // true.
        DecorationGreenPerTile = config.Bind(
            "Hearth 火塘", "Green Decoration Per Tile 绿色装饰每格抗性", 50,
            "绿色（普通）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for green/common decorations.");

        DecorationBluePerTile = config.Bind(
            "Hearth 火塘", "Blue Decoration Per Tile 蓝色装饰每格抗性", 150,
            "蓝色（稀有）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for blue/rare decorations.");

        // A 2×2 gold decoration adds 4 × 300 = 1200, six times the same footprint in green.
        DecorationGoldPerTile = config.Bind(
            "Hearth 火塘", "Gold Decoration Per Tile 金色装饰每格抗性", 300,
            "金色（传奇）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for gold/legendary decorations.");

        // There is one value per hearth level. At the default, level 1 doubles output, so a camp
        // yielding 3 would yield 6.
        // Each hearth level has its own multiplier. The defaults of 2, 5 and 10 turn an output of
        // 3 into 6, 15 or 30.
        HearthLevel1ProductionMultiplier = config.Bind(
            "Hearth 火塘", "Level 1 Production Multiplier 1级产出倍率", 2,
            "古老火塘为 1 级时，采集与种植建筑（营地、渔屋、农场、集雨器）产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 1.");

        HearthLevel2ProductionMultiplier = config.Bind(
            "Hearth 火塘", "Level 2 Production Multiplier 2级产出倍率", 5,
            "古老火塘为 2 级时，采集与种植建筑产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 2.");

        // At the default 10, level 3 output is five times the level 1 amount.
        HearthLevel3ProductionMultiplier = config.Bind(
            "Hearth 火塘", "Level 3 Production Multiplier 3级产出倍率", 10,
            "古老火塘为 3 级时，采集与种植建筑产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 3.");

        // Resolve goes to every race: a 2×2 green decoration gives each race 4 × 1 = 4.
        // Resolve is added per race and per tile, so a 2x2 blue decoration at the default 2 gives
        // every race 8.
        DecorationGreenResolvePerTile = config.Bind(
            "Decoration 装饰", "Green Resolve Per Tile 绿色装饰每格满意度", 1,
            "绿色（普通）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of green/common decorations.");

        DecorationBlueResolvePerTile = config.Bind(
            "Decoration 装饰", "Blue Resolve Per Tile 蓝色装饰每格满意度", 2,
            "蓝色（稀有）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of blue/rare decorations.");

        // The same tile rule applies: a 2×2 gold decoration gives every race 4 × 3 = 12 resolve.
        DecorationGoldResolvePerTile = config.Bind(
            "Decoration 装饰", "Gold Resolve Per Tile 金色装饰每格满意度", 3,
            "金色（传奇）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of gold/legendary decorations.");

        // This multiplies the radius, not the area, so doubling the radius roughly quadruples the
        // covered area.
        // Doubling a radius roughly quadruples a circular covered area.
        HearthRangeMultiplier = config.Bind(
            "Coverage 覆盖范围", "Hearth Range Multiplier 火塘范围倍率", 2f,
            "所有火塘的覆盖半径乘以此倍率。\nMultiplies the coverage radius of every hearth.");

        CampRangeMultiplier = config.Bind(
            "Coverage 覆盖范围", "Woodcutter Camp Range Multiplier 伐木工营地范围倍率", 2f,
            "所有伐木工营地的采集半径乘以此倍率。\nMultiplies the gathering radius of every woodcutter camp.");

        // This scales amount, separately from the speed multiplier below. At 5, a cycle producing
        // 2 goods yields 10.
        RobotProductionMultiplier = config.Bind(
            "Robot 机器人", "Production Multiplier 产出倍率", 5,
            "机器人工作时，产出数量的倍率。\nMultiplies the output amount when an automaton does the production.");

        // This scales speed, not amount. At 2, a 30-second cycle takes 15 seconds.
        // Higher values mean shorter production times. The default of 2 halves them, so a 60
        // second cycle takes 30.
        RobotProductionRateMultiplier = config.Bind(
            "Robot 机器人", "Production Rate Multiplier 生产速度倍率", 2f,
            "机器人的生产速度倍率，数值越大生产时间越短。\nMultiplies the production speed (i.e. shortens production time) for automatons.");

        // This is the number of pipes per deployed automaton. Copied automatons also pay it while
        // RobotCopyCostsParts is on.
        // Zero or less makes deployment free, and the robot menu slot then shows no robot count limit.
        RobotDeployPartsCost = config.Bind(
            "Robot 机器人", "Deployment Parts Cost 部署耗材数量", 2,
            "部署一个机器人需要消耗的管道数量。\nHow many Pipes are consumed when deploying an automaton.");

        // The stock game allows 3; the default here is 10.
        // The description treats this as a minimum, raised from the game's 3.
        MaxTradeRoutes = config.Bind(
            "TradeRoutes 贸易路线", "Max Trade Routes 贸易路线上限", 10,
            "同时可进行的贸易路线数量下限，游戏原版为 3。\nMinimum number of simultaneous trade routes allowed (game default is 3).");

        EmbarkPreparationPoints = config.Bind(
            "Embark 开局准备", "Preparation Points 准备点数", 100,
            "开局前的准备点数，游戏原版为 10。\nPreparation (embark) points available before starting a game (game default is 10).");

        // 27 is three times the stock limit of 9.
        EmbarkMaxPicks = config.Bind(
            "Embark 开局准备", "Max Picks 开局奖励上限", 27,
            "开局界面最多可同时选中的开局奖励数量，游戏原版为 9。\nMaximum number of opening rewards that can be picked at once on the embark screen (game default is 9).");

        // This only raises stock, never lowers it. With the default 200, a stack of 40 becomes 200
        // and one of 350 stays 350. Goods absent from the warehouse are not added.
        // Only goods already in the main warehouse are raised, and only upward. With 200, a stack
        // of 35 goes to 200, while a stack of 250 stays at 250.
        WarehouseTopUpTarget = config.Bind(
            "Warehouse 仓库", "Top Up Target 开局补足数量", 200,
            "开局时，主仓库中已有的每种物品补足到至少这个数量。\nEvery item already present in the main warehouse is topped up to at least this amount at game start.");

        EnableRecipeAutoSwitch = config.Bind(
            "Recipes 配方", "Auto Switch Recipe 原料不足自动换配方", true,
            "使用配方生产的建筑，当已启用的配方全部缺料时，自动改用同一栋建筑里原料充足的其它配方继续生产（包括被关掉的配方），避免建筑停摆。只读取配方状态、不写存档字段。\nWhen every enabled recipe of a workshop is short of ingredients, automatically use another recipe of that building which does have the ingredients (disabled recipes included), so the building never stalls. Recipe state is only read, never written.");

        RecipeAutoSwitchHaulIngredients = config.Bind(
            "Recipes 配方", "Haul For Switch Ingredients 为备用配方补料", true,
            "配合上一个开关：允许搬运工为「临时顶替」的配方把原料搬进建筑。关掉后，只有建筑里恰好还留着原料时才能顶替。\nWorks with the switch above: lets haulers bring ingredients for the stand-in recipe. When disabled, a stand-in recipe can only be used if its ingredients already sit inside the building.");

        // Ticks are never rewritten, so once a ticked ingredient is back in stock, normal
        // selection resumes by itself.
        AutoSwitchIngredient = config.Bind(
            "Recipes 配方", "Auto Switch Ingredient 原料不足自动换原料", true,
            "同一条配方内部的一组候选原料（例如「面粉」的 谷物/根茎/藻类/蘑菇），当勾选过的那几种全都缺料时，自动改用库存里真正有的其它候选继续生产，不必再手动去勾选；勾选状态本身不会被改写，缺的那种原料一回货就自动切回去。搬运工是否为此补料，仍由「为备用配方补料」开关控制。\nInside one recipe's ingredient set (e.g. grain / roots / algae / mushrooms for flour), when every ticked candidate is out of stock, fall back to another candidate the building really has and keep producing, so no manual ticking is needed. The ticks themselves are never modified, and vanilla selection returns automatically once the ticked good is back. Whether haulers fetch it is still governed by the hauling switch above.");

        // Only the new building is written; the source keeps its settings.
        SuperCopyRecipes = config.Bind(
            "Copy 超级复制", "Copy Recipes 复制配方设置", true,
            "按住 Shift 复制建筑时，把源建筑的配方启用状态、配方优先级、生产上限、原料勾选一并复制到新建筑（原版只重开一个默认状态的新工地）。只写新建筑，源建筑不动。\nWhen a building is duplicated with Shift, also copy the source's enabled recipes, recipe priorities, production limits and ingredient ticks onto the new building (vanilla only creates a fresh building with default settings). Only the new building is written; the source is untouched.");

        // Automaton workplaces are handled by SuperCopyRobots. Races that run short leave their
        // slots empty unless CopyWorkersReassign is on.
        SuperCopyWorkers = config.Bind(
            "Copy 超级复制", "Copy Workers 复制工人配置", true,
            "按住 Shift 复制建筑时，记录源建筑每个工位的工人种族，新建筑完工后自动按同一布局补人。只会使用当前空闲的同族村民，绝不从别的建筑抢人；族人不足的工位留空。机器人（管道自动机）工位不会被复制，以免偷偷消耗管道。\nWhen a building is duplicated with Shift, remember which race sits in each workplace and staff the completed copy the same way. Only currently idle villagers of that race are used, never taken from another building; slots whose race runs short simply stay empty.");

        // The copied level and branches are free because the source already paid for them.
        SuperCopyUpgrades = config.Bind(
            "Copy 超级复制", "Copy Upgrades 复制升级等级", true,
            "按住 Shift 复制建筑时，把源建筑的升级等级与已选的升级分支一并复制到新建筑（含该分支的升级效果），不额外收费——源建筑已经付过一次。\nWhen a building is duplicated with Shift, also copy the source's upgrade level and the upgrade branches it picked (including that branch's perk). No extra cost is charged: the player already paid for it once on the source.");

        SuperCopyRobots = config.Bind(
            "Copy 超级复制", "Copy Robots 复制机器人", true,
            "按住 Shift 复制建筑时，机器人工位也按同型号的自动机重建，复制体完工后自动就位。\nWhen a building is duplicated with Shift, automaton workplaces are rebuilt with the same automaton model and take their place once the copy is finished.");

        // With this on and too few pipes, the slot stays empty rather than getting a free
        // automaton.
        RobotCopyCostsParts = config.Bind(
            "Copy 超级复制", "Robot Copy Costs Pipes 复制机器人消耗管道", true,
            "复制出来的机器人是否照常扣「部署耗材」（管道）。关掉后复制机器人不花任何管道；打开时若管道不足，该工位留空而不是免费生成。\nWhether a copied automaton still costs the deployment parts (pipes). Turned off, copied robots are free; turned on, a slot with too few pipes stays empty instead of spawning one for free.");

        // A busy villager is moved the way a manual assignment does it, vacating the old slot, so
        // nobody holds two workplaces.
        CopyWorkersReassign = config.Bind(
            "Copy 超级复制", "Reassign Workers When Short 工人不足时调岗", true,
            "复制体要的族人不够空闲时，是否允许像玩家手动派人那样，把已经在别的建筑上班的同族村民调过来（原建筑会空出这个工位，不会出现一个人占两个工位）。关掉后只使用空闲村民，空闲不够的工位就留空。\nWhen there are not enough idle villagers of that race, allow pulling one that already works elsewhere, exactly like a manual assignment would (the old building's slot is vacated, nobody is duplicated). Turned off, only idle villagers are used and the rest of the slots stay empty.");
    }
}
