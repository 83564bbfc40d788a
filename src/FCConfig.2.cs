using BepInEx.Configuration;

namespace WelroDex;

/// <summary>
/// Holds every setting of the mod. Entries stay null until Init has run, so reading any Value
/// earlier throws.
/// </summary>
public static class FCConfig
{
    public static ConfigEntry<int> StartHostility;
    public static ConfigEntry<float> ImpatienceMultiplier; // 1.0f = 游戏默认
    public static ConfigEntry<float> WoodcutterWalkBonus;   // 伐木工行走速度加成
    public static ConfigEntry<float> WoodcutterWorkMultiplier; // 伐木工生产速度倍率
    public static ConfigEntry<float> DailyRewardMultiplier;   // 每日局结算奖励倍率
    public static ConfigEntry<float> RegularRewardMultiplier; // 常规局结算奖励倍率
    public static ConfigEntry<int> HouseCapacityMultiplier;   // 住房容量倍率
    public static ConfigEntry<bool> EnableDecorationResistance; // 装饰提供抗性
    public static ConfigEntry<int> HearthUpgradeBonusMultiplier; // 火塘每级抗性倍率
    public static ConfigEntry<int> DecorationGreenPerTile;   // 绿装饰每格抗性
    public static ConfigEntry<int> DecorationBluePerTile;    // 蓝装饰每格抗性
    public static ConfigEntry<int> DecorationGoldPerTile;    // 金装饰每格抗性
    public static ConfigEntry<int> HearthLevel1ProductionMultiplier; // 火塘1级产出倍率
    public static ConfigEntry<int> HearthLevel2ProductionMultiplier; // 火塘2级产出倍率
    public static ConfigEntry<int> HearthLevel3ProductionMultiplier; // 火塘3级产出倍率
    public static ConfigEntry<int> DecorationGreenResolvePerTile; // 绿装饰每格满意度
    public static ConfigEntry<int> DecorationBlueResolvePerTile;  // 蓝装饰每格满意度
    public static ConfigEntry<int> DecorationGoldResolvePerTile;  // 金装饰每格满意度
    public static ConfigEntry<float> HearthRangeMultiplier;      // 火塘覆盖范围倍率
    public static ConfigEntry<float> CampRangeMultiplier;         // 营地范围倍率
    public static ConfigEntry<int> RobotProductionMultiplier;     // 机器人产出数量倍率
    public static ConfigEntry<float> RobotProductionRateMultiplier; // 机器人生产速度倍率（>1 更快）
    public static ConfigEntry<int> RobotDeployPartsCost;           // 部署机器人消耗管道数量
    public static ConfigEntry<int> MaxTradeRoutes;                 // 贸易路线上限
    public static ConfigEntry<int> EmbarkPreparationPoints;        // 准备点数（原版10）
    public static ConfigEntry<int> EmbarkMaxPicks;                 // 开局可选项上限（原版9）
    public static ConfigEntry<int> WarehouseTopUpTarget;           // 开局补足到的数量

    /// <summary>
    /// The section and key strings identify each entry in the BepInEx config file. Renaming one
    /// starts a fresh entry at its default and drops the value a user saved.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        // The default is negative, so by default every game starts with the forest calmer rather
        // than more hostile.
        StartHostility = config.Bind(
            "Hostility 敌意",
            "Start Hostility 开局敌意",
            -1337,
            "每局开始时为森林增加的敌意值，负数为压制敌意，正值会增加敌意。\nHostility added at the start of every game (negative = calm the forest).");

        // Values below 1 slow impatience. The default of 0.1337 makes it grow at roughly 13
        // percent of the normal rate.
        ImpatienceMultiplier = config.Bind(
            "Impatience 急躁",
            "Impatience Rate Multiplier 女王急躁成长倍率",
            0.1337f,
            "女王急躁值的增长速度乘以此倍率，数值越小急躁涨得越慢。\nHow much the Queen's impatience growth rate is multiplied by.");

        WoodcutterWalkBonus = config.Bind(
            "Woodcutter 伐木工",
            "Walk Speed Bonus 行走速度加成",
            13.37f,
            "伐木工职业村民的行走速度固定加成值。\nFlat walking speed bonus for woodcutter-profession villagers.");

        WoodcutterWorkMultiplier = config.Bind(
            "Woodcutter 伐木工",
            "Work Rate Multiplier 工作速度倍率",
            13.37f,
            "伐木工职业建筑的生产速度倍率。\nProduction rate multiplier for woodcutter-profession buildings.");

        DailyRewardMultiplier = config.Bind(
            "Rewards 结算奖励",
            "Daily Run Reward Multiplier 每日局奖励倍率",
            13.37f,
            "完成每日局后获得货币的倍率。\nMultiplies currency earned after completing a daily run.");

        RegularRewardMultiplier = config.Bind(
            "Rewards 结算奖励",
            "Regular Run Reward Multiplier 常规局奖励倍率",
            13.37f,
            "完成常规局后获得货币的倍率。\nMultiplies currency earned after completing a regular run.");

        HouseCapacityMultiplier = config.Bind(
            "Housing 住房",
            "House Capacity Multiplier 住房容量倍率",
            10,
            "所有住房建筑的人口容量乘以此倍率。\nMultiplies the population capacity of every housing building.");

        // With the game's 150 per level from the description, the default of 10 gives 1500
        // resistance per hearth level.
        HearthUpgradeBonusMultiplier = config.Bind(
            "Hearth 火塘",
            "Upgrade Bonus Multiplier 升级抗性倍率",
            10,
            "火塘每升一级获得的腐蚀抗性乘以此倍率，游戏原版每级为 150。\nMultiplies the corruption resistance gained per hearth upgrade level (game default is 150 per level).");

        EnableDecorationResistance = config.Bind(
            "Hearth 火塘",
            "Decoration Grants Resistance 装饰建筑提供抗性",
            true,
            "设为 true 时，装饰类建筑会按占地格数提供额外腐蚀抗性。\nIf true, decorative buildings add corruption resistance based on their footprint.");

        // Per-tile values scale with footprint, so a 2x2 gold decoration at the default 300 adds
        // 1200 resistance. The description ties all three to EnableDecorationResistance being
        // true.
        DecorationGreenPerTile = config.Bind(
            "Hearth 火塘",
            "Green Decoration Per Tile 绿色装饰每格抗性",
            50,
            "绿色（普通）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for green/common decorations.");

        DecorationBluePerTile = config.Bind(
            "Hearth 火塘",
            "Blue Decoration Per Tile 蓝色装饰每格抗性",
            150,
            "蓝色（稀有）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for blue/rare decorations.");

        DecorationGoldPerTile = config.Bind(
            "Hearth 火塘",
            "Gold Decoration Per Tile 金色装饰每格抗性",
            300,
            "金色（传奇）装饰建筑每格提供的腐蚀抗性。\nCorruption resistance added per tile for gold/legendary decorations.");

        // Each hearth level has its own multiplier. The defaults of 2, 5 and 10 turn an output of
        // 3 into 6, 15 or 30.
        HearthLevel1ProductionMultiplier = config.Bind(
            "Hearth 火塘",
            "Level 1 Production Multiplier 1级产出倍率",
            2,
            "古老火塘为 1 级时，采集与种植建筑（营地、渔屋、农场、集雨器）产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 1.");

        HearthLevel2ProductionMultiplier = config.Bind(
            "Hearth 火塘",
            "Level 2 Production Multiplier 2级产出倍率",
            5,
            "古老火塘为 2 级时，采集与种植建筑产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 2.");

        HearthLevel3ProductionMultiplier = config.Bind(
            "Hearth 火塘",
            "Level 3 Production Multiplier 3级产出倍率",
            10,
            "古老火塘为 3 级时，采集与种植建筑产出数量的倍率。\nOutput multiplier for gathering and farming buildings while the Ancient Hearth is at level 3.");

        // Resolve is added per race and per tile, so a 2x2 blue decoration at the default 2 gives
        // every race 8.
        DecorationGreenResolvePerTile = config.Bind(
            "Decoration 装饰",
            "Green Resolve Per Tile 绿色装饰每格满意度",
            1,
            "绿色（普通）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of green/common decorations.");

        DecorationBlueResolvePerTile = config.Bind(
            "Decoration 装饰",
            "Blue Resolve Per Tile 蓝色装饰每格满意度",
            2,
            "蓝色（稀有）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of blue/rare decorations.");

        DecorationGoldResolvePerTile = config.Bind(
            "Decoration 装饰",
            "Gold Resolve Per Tile 金色装饰每格满意度",
            3,
            "金色（传奇）装饰建筑每格为所有种族提供的满意度。\nResolve added for every race per tile of gold/legendary decorations.");

        // Doubling a radius roughly quadruples a circular covered area.
        HearthRangeMultiplier = config.Bind(
            "Coverage 覆盖范围",
            "Hearth Range Multiplier 火塘范围倍率",
            2f,
            "所有火塘的覆盖半径乘以此倍率。\nMultiplies the coverage radius of every hearth.");

        CampRangeMultiplier = config.Bind(
            "Coverage 覆盖范围",
            "Woodcutter Camp Range Multiplier 伐木工营地范围倍率",
            2f,
            "所有伐木工营地的采集半径乘以此倍率。\nMultiplies the gathering radius of every woodcutter camp.");

        RobotProductionMultiplier = config.Bind(
            "Robot 机器人",
            "Production Multiplier 产出倍率",
            5,
            "机器人工作时，产出数量的倍率。\nMultiplies the output amount when an automaton does the production.");

        // Higher values mean shorter production times. The default of 2 halves them, so a 60
        // second cycle takes 30.
        RobotProductionRateMultiplier = config.Bind(
            "Robot 机器人",
            "Production Rate Multiplier 生产速度倍率",
            2f,
            "机器人的生产速度倍率，数值越大生产时间越短。\nMultiplies the production speed (i.e. shortens production time) for automatons.");

        // Must stay above zero, because the robot menu slot divides the pipe stock by this value
        // to show how many robots can be deployed.
        RobotDeployPartsCost = config.Bind(
            "Robot 机器人",
            "Deployment Parts Cost 部署耗材数量",
            2,
            "部署一个机器人需要消耗的管道数量。\nHow many Pipes are consumed when deploying an automaton.");

        // The description treats this as a minimum, raised from the game's 3.
        MaxTradeRoutes = config.Bind(
            "TradeRoutes 贸易路线",
            "Max Trade Routes 贸易路线上限",
            10,
            "同时可进行的贸易路线数量下限，游戏原版为 3。\nMinimum number of simultaneous trade routes allowed (game default is 3).");

        EmbarkPreparationPoints = config.Bind(
            "Embark 开局准备",
            "Preparation Points 准备点数",
            100,
            "开局前的准备点数，游戏原版为 10。\nPreparation (embark) points available before starting a game (game default is 10).");

        EmbarkMaxPicks = config.Bind(
            "Embark 开局准备",
            "Max Picks 开局奖励上限",
            27,
            "开局界面最多可同时选中的开局奖励数量，游戏原版为 9。\nMaximum number of opening rewards that can be picked at once on the embark screen (game default is 9).");

        // Only goods already in the main warehouse are raised, and only upward. With 200, a stack
        // of 35 goes to 200, while a stack of 250 stays at 250.
        WarehouseTopUpTarget = config.Bind(
            "Warehouse 仓库",
            "Top Up Target 开局补足数量",
            200,
            "开局时，主仓库中已有的每种物品补足到至少这个数量。\nEvery item already present in the main warehouse is topped up to at least this amount at game start.");
    }
}
