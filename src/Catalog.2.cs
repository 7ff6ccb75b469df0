/*
 * Holds the static registry of hex definitions. Build fills the ordered All list and the id lookup
 * through Add. Get resolves ids against that lookup, Pool filters All by rarity, and Verify logs
 * any definition whose modifier kinds are missing from the Wired set. Both collections start
 * empty, so Build must run before the other methods return anything. Calling Build twice appends
 * every definition to All again, while the map just keeps the later object for each id.
 */
using System;
using System.Collections.Generic;

namespace TallaDor {
    internal static class Catalog {
        /// <summary>
        /// Keeps insertion order, which is the order of the Add calls in Build. Pool results and
        /// the Verify log therefore follow the silver, gold, prism sequence written there.
        /// </summary>
        internal static readonly List<HexDef> All = new List<HexDef>();
        /// <summary>
        /// Keyed by id. A repeated id replaces the earlier entry here, but both definitions stay in
        /// All.
        /// </summary>
        private static readonly Dictionary<string, HexDef> map = new Dictionary<string, HexDef>();

        /// <summary>
        /// Returns null for a null id and for an unknown id alike, so callers such as the pruning
        /// loops in HexState.Load can treat both the same way.
        /// </summary>
        internal static HexDef Get(string id) { HexDef d; return (id != null && map.TryGetValue(id, out d)) ? d : null; }

        /// <summary>
        /// Reads mods as flat pairs of kind then value. For example, (HexKind.HpFlat, 50000,
        /// HexKind.HpPct, 0.1) yields two Mods entries in that order.
        /// </summary>
        private static HexDef Add(string id, string name, string desc, Rarity r, bool once, params object[] mods) {
            HexDef d = new HexDef { Id = id, Name = name, Desc = desc, R = r, Once = once };
            for (int i = 0; i + 1 < mods.Length; i += 2) d.Mods.Add(new KeyValuePair<HexKind, double>((HexKind)mods[i], Convert.ToDouble(mods[i + 1])));
            // Registers the definition in both collections and returns it, though Build never uses
            // the return value.
            All.Add(d); map[id] = d; return d;
        }

        // Startup audit: any hex that still carries a not-yet-wired kind is
        // logged so it can't silently stay fake after future edits.
        private static readonly HashSet<HexKind> Wired = new HashSet<HexKind> {
            HexKind.HpFlat, HexKind.HpPct, HexKind.ShieldPct, HexKind.ShieldFromHp,
            HexKind.WalkPct, HexKind.JumpPct, HexKind.SailPct, HexKind.WarpPct,
            HexKind.RegenHpPct, HexKind.RegenShieldPct, HexKind.FleetAdd,
            HexKind.WeaponDmgPct, HexKind.DroneDmgPct, HexKind.DroneRofPct, HexKind.DroneDurPct,
            HexKind.RangePct, HexKind.MuzzleAdd, HexKind.PenetrationPct, HexKind.KillHp, HexKind.KillQuest,
            HexKind.StackBoost, HexKind.KineticToBlast, HexKind.BlastToEnergy, HexKind.StarLumPct,
            HexKind.Fractionator, HexKind.WarperRefund, HexKind.AmmoAll, HexKind.AmmoRofPct,
            HexKind.GrantMatrices, HexKind.RerollAllPrism, HexKind.LaserBoost, HexKind.CritHex, HexKind.CritDouble,
            HexKind.CritDmg, HexKind.CritProd, HexKind.SprayLight, HexKind.SprayHeavy, HexKind.KillBuff, HexKind.EjectorSpeed,
            HexKind.TurretBoost, HexKind.VeinGuard, HexKind.AssemblerSpeed, HexKind.RecipeFree,
            HexKind.BeltSpeed, HexKind.PowerCut, HexKind.WindBoost, HexKind.DropBoost,
            HexKind.StationMine, HexKind.GenBoost, HexKind.AllStatsPct, HexKind.TurretHpPct,
            HexKind.CraftRangePct, HexKind.PowerDrainPct, HexKind.AmmoDmgStack, HexKind.KillHealPct,
            HexKind.KillShieldPct, HexKind.LaserAlways, HexKind.LaserDmgPct, HexKind.LaserCostPct,
            HexKind.StackSizeMax, HexKind.TechSpeedPct, HexKind.WizardAllPct, HexKind.SlotAdd, HexKind.GoliathFlag, HexKind.CritEffectDouble, HexKind.ErodeEnemyHp, HexKind.CrownLayer, HexKind.EscapePlan, HexKind.FirstAid, HexKind.FateWeapon, HexKind.DamageTakenPct, HexKind.CritHealPct, HexKind.RefreshFree, HexKind.FreeDelete, HexKind.SprayProductPct, HexKind.SpraySpeedPct, HexKind.SprayPowerPct, HexKind.SolarSailPowerPct
        };

        /// <summary>
        /// For each definition, builds a list of its kinds and marks those absent from Wired with
        /// "(!)". It warns only when at least one kind is missing, so a definition with no Mods
        /// never warns. Run before Build, it only logs hexes=0.
        /// </summary>
        internal static void Verify() {
            foreach (HexDef d in All) {
                List<string> gaps = new List<string>(); bool ok = true;
                // Every kind is added to gaps, wired or not, so the warning shows the hex's full
                // modifier list with only the missing kinds flagged.
                foreach (KeyValuePair<HexKind, double> pr in d.Mods) { bool w = Wired.Contains(pr.Key); if (!w) ok = false; gaps.Add(pr.Key + (w ? "" : "(!)")); }
                if (!ok) Plugin.Log.LogWarning("hex NOT wired: " + d.Name + " [" + d.Id + "] " + string.Join(", ", gaps.ToArray()));
            }
            Plugin.Log.LogInfo("verify done, hexes=" + All.Count);
        }

        /// <summary>
        /// Registers every definition, grouped by the Rarity argument. The fifth argument marks
        /// once-only hexes, and only grant_matrix, pandora and crown_me set it to true. Most
        /// magnitudes are written as fractions next to percentage texts, for example 0.25 beside a
        /// +25% description.
        /// </summary>
        internal static void Build() {
            // silver
            Add("weapon_all", "大力", "所有武器伤害系数+25%（动能/能量/爆破/电磁）", Rarity.Silver, false, HexKind.WeaponDmgPct, 0.25);
            Add("stack_boost", "叠角龙", "所有叠层数的海克斯，叠层效果+100%", Rarity.Silver, false, HexKind.StackBoost, 1);
            // crit_def, crit_dmg, crit_double and crit_prod each carry CritHex 0.25 plus, for the
            // last three, a second kind. The shared crit chance therefore appears once per owned
            // crit hex.
            Add("crit_def", "会心防御", "获得25%暴击率，你可以使用你的暴击几率来进行会心防御，使你有一定几率来使所受伤害降低50%", Rarity.Silver, false, HexKind.CritHex, 0.25);
            // A single hex may carry several kinds. This one adds three drone entries: 0.2 damage,
            // 0.6 rate of fire and 1.0 durability.
            Add("drone_all", "残暴之力", "地面战斗无人机/太空战舰获得+20%伤害、+60%攻击速度、+100%耐久度", Rarity.Silver, false, HexKind.DroneDmgPct, 0.2, HexKind.DroneRofPct, 0.6, HexKind.DroneDurPct, 1.0);
            Add("power_cut", "灵巧", "粒子对撞机和垂直发射井工作需要的电量-90%", Rarity.Silver, false, HexKind.PowerCut, 1);
            Add("never_stop_guide", "别停止引导", "所有传送带运载量+100%、分拣器往返速度+100%", Rarity.Silver, false, HexKind.BeltSpeed, 1);
            Add("vein", "注魔", "每次采矿消耗的矿物-100%，所有采矿设备效率+100%", Rarity.Silver, false, HexKind.VeinGuard, 1);
            Add("shield_from_hp", "由心及物", "获得(200%机甲耐久度)机甲能量盾最大能量", Rarity.Silver, false, HexKind.ShieldFromHp, 2.0);
            Add("kinetic_to_blast", "物理转魔法", "将动能伤害系数100%转化为爆破伤害系数", Rarity.Silver, false, HexKind.KineticToBlast, 1.0);
            Add("blast_to_energy", "魔法转物理", "将爆破伤害系数100%转化为能量伤害系数", Rarity.Silver, false, HexKind.BlastToEnergy, 1.0);
            Add("zealot", "狂热者", "火力发电厂的发电功率+400%", Rarity.Silver, false, HexKind.GenBoost, 4);
            // All four movement kinds get 1.0, matching the +100% in the description for each
            // speed.
            Add("move_all", "练腿日", "所有移速 +100%（包括步行移动最大速度、低空飞行最大速度、太空航行最大速度、曲速飞行最大速度）",
                Rarity.Silver, false, HexKind.WalkPct, 1.0, HexKind.JumpPct, 1.0, HexKind.SailPct, 1.0, HexKind.WarpPct, 1.0);
            Add("turret", "家园卫士", "你的所有防御塔防御范围+100%、射击速度+100%、耐久度+500%", Rarity.Silver, false, HexKind.TurretBoost, 1, HexKind.TurretHpPct, 5);
            Add("purist", "纯粹主义者 - 术师", "你背包中的物品可以无限堆叠", Rarity.Silver, false, HexKind.StackSizeMax, 1);
            Add("regen_ocean", "海洋龙魂", "机甲耐久度和能量盾每秒分别回复1%和0.1%",
                Rarity.Silver, false, HexKind.RegenHpPct, 0.01, HexKind.RegenShieldPct, 0.001);
            Add("escape_plan", "逃跑计划", "当你的机甲耐久度小于1000时，瞬间获得1M临时能量盾和500%移速加成，持续1分钟。冷却时间30分钟", Rarity.Silver, false, HexKind.EscapePlan, 1);

            // gold
            Add("hp_big", "星界躯体", "机甲耐久度+50000，机甲耐久度上限+10%，所有武器伤害系数-10%", Rarity.Gold, false,
                HexKind.HpFlat, 50000, HexKind.HpPct, 0.1, HexKind.WeaponDmgPct, -0.10);
            Add("wicked", "超凡邪恶", "每使用一发弹药，获得0.1%对应的武器伤害系数", Rarity.Gold, false, HexKind.AmmoDmgStack, 0.001);
            Add("kill_hp", "任务：钢化你心", "每击杀1个黑雾，机甲耐久度上限+5（可无限叠）", Rarity.Gold, false,
                HexKind.KillHp, 5);
            Add("range", "更万用的瞄准镜", "地面战斗无人机、太空战舰射程+60%", Rarity.Gold, false, HexKind.CraftRangePct, 0.6);
            Add("penetrate", "穿针引线", "无视黑雾100%护甲、50%减伤效果", Rarity.Gold, false, HexKind.PenetrationPct, 1.0);
            Add("fractionator", "易损", "分馏塔产出概率×50（上限100%）", Rarity.Gold, false, HexKind.Fractionator, 1);
            Add("crown_weight", "王冠之重", "每击杀1000个黑雾单位，获得一层王冠效果（4%全属性提升和8%移速减少）。死亡后失去50%层数", Rarity.Gold, false, HexKind.CrownLayer, 1);
            // This value is a count rather than a fraction, and the definition is flagged
            // once-only.
            Add("grant_matrix", "捐赠", "立刻获得所有你已经解锁矩阵100000", Rarity.Gold, true, HexKind.GrantMatrices, 100000);
            Add("crit_dmg", "升级：无尽之刃", "获得25%暴击率，你造成的伤害可以产生暴击，暴击伤害为原伤害的两倍", Rarity.Gold, false, HexKind.CritHex, 0.25, HexKind.CritDmg, 1);
            Add("kill_buff", "杀戮时间到了", "右键点击激活；2分钟内，你造成的所有伤害翻倍。冷却时间10分钟", Rarity.Gold, false, HexKind.KillBuff, 1);
            Add("warper_refund", "狙神飞星", "星际运输船消耗翘曲器后自动返还", Rarity.Gold, false, HexKind.WarperRefund, 1);
            Add("spray_light", "虚幻武器", "增产剂的额外产出效果翻倍，增产剂的加速生产效果翻倍", Rarity.Gold, false, HexKind.SprayProductPct, 1, HexKind.SpraySpeedPct, 1);
            Add("station_mine", "坦克引擎", "运输站能够挖取本星球的矿物", Rarity.Gold, false, HexKind.StationMine, 1);
            Add("ejector", "神射法师", "太阳帆弹射器/火箭发射井发射速度+400%；太阳帆功率+100%", Rarity.Gold, false, HexKind.EjectorSpeed, 1, HexKind.SolarSailPowerPct, 1);
            Add("wind", "神圣干预", "所有行星的风能利用率/光能利用率+1000%", Rarity.Gold, false, HexKind.WindBoost, 1);

            // prism
            Add("laser_only", "回归基本功",
                "无法使用弹药仓和地面编队，太空战舰伤害+20%、激光武器伤害+1000%、激光武器充能速度+1000%、激光武器范围+500%",
                Rarity.Prism, false, HexKind.LaserBoost, 1);
            Add("pandora", "潘朵拉的盒子", "将你的所有海克斯变为随机的棱彩阶海克斯。", Rarity.Prism, true, HexKind.RerollAllPrism, 1);
            Add("crit_double", "大腕", "获得25%暴击率，你的暴击海克斯暴击效果翻倍", Rarity.Prism, false, HexKind.CritHex, 0.25, HexKind.CritEffectDouble, 1);
            Add("wizard_hat", "任务：沃格勒特的巫师帽", "任务:生产1B个宇宙矩阵。奖励：所有海克斯效果提高100%。", Rarity.Prism, false, HexKind.WizardAllPct, 1);
            Add("recipe_free", "尤里卡", "制造厂/星际组装厂在制造原材料至少3种的配方时，免除第3种原材料的消耗", Rarity.Prism, false, HexKind.RecipeFree, 1);
            Add("crit_prod", "珠光护手", "获得25%暴击率，你的冶炼设备/制造台/星际组装厂产出可以暴击", Rarity.Prism, false, HexKind.CritHex, 0.25, HexKind.CritProd, 1);
            Add("star_lum", "歌利亚巨人", "所有恒星功效系数翻倍", Rarity.Prism, false, HexKind.StarLumPct, 1.0);
            Add("ammo_all", "多重射击", "你的所有弹药仓可以同时激活开火；所有弹药攻击速度翻倍", Rarity.Prism, false,
                HexKind.AmmoAll, 1, HexKind.AmmoRofPct, 1.0);
            Add("crown_me", "尊我为王", "获得一个随机的棱彩阶海克斯并获得一个海克斯槽位（每局游戏限一次）", Rarity.Prism, true, HexKind.SlotAdd, 1);
            Add("overload", "超负荷", "所有建筑生产效率+125%，建筑耗电量+40%", Rarity.Prism, false, HexKind.AssemblerSpeed, 1.25, HexKind.PowerDrainPct, 0.4);
            Add("drop", "夺金", "黑雾掉落+3000%，但黑雾耐久度+50%", Rarity.Prism, false, HexKind.DropBoost, 1);
            Add("goliath", "飞升仪式", "抽中概率为其他棱彩的1/5，且必须拥有MoreMegaStructure才进入抽奖池。你的巨构能量不会被黑雾窃取；物质解压器可以产生煤矿和石矿且生产速度翻倍；科学枢纽可以接受的太阳帆；折跃厂广播阵列中的星际物流飞船不消耗能量且曲速场的半径翻倍；星际组装厂额外增加八个槽位；晶体重构器可以生产所有稀有资源；恒星炮的冷却时间减半。", Rarity.Prism, false, HexKind.GoliathFlag, 1);
            // The second kind uses a negative fraction, -0.75, for the power reduction in the
            // text.
            Add("spray_heavy", "秘术冲拳", "所有设备在生产时产物自动喷涂增产剂，由增产剂导致的电力消耗-75%", Rarity.Prism, false, HexKind.SprayHeavy, 1, HexKind.SprayPowerPct, -0.75);
            Add("double_shot", "双刀流", "无人机每次攻击发射两发，第二发50%伤害，射速-10%", Rarity.Prism, false, HexKind.MuzzleAdd, 1);
            // FleetAdd takes a plain count of 4 while DroneDmgPct takes a fraction, so value units
            // differ by kind.
            Add("fleet_baron", "男爵之手", "地面/太空编队数量+4；地面战斗无人机/太空战舰伤害+25%", Rarity.Prism, false, HexKind.FleetAdd, 4, HexKind.DroneDmgPct, 0.25);
            // KillQuest holds the kill target of 10000 and AllStatsPct the 0.35 reward, both on
            // the same definition.
            Add("kill_quest", "任务：海牛阿福的勇士", "任务：击杀10000个黑雾单位。奖励：全部属性提高35%。", Rarity.Prism, false, HexKind.KillQuest, 10000, HexKind.AllStatsPct, 0.35);
        }

        /// <summary>
        /// Builds a new list on each call with the definitions of exactly that rarity, in All
        /// order. A rarity with no entries gives an empty list.
        /// </summary>
        internal static List<HexDef> Pool(Rarity r) { List<HexDef> o = new List<HexDef>(); foreach (HexDef d in All) if (d.R == r) o.Add(d); return o; }
        /// <summary>
        /// Returns the same full list that Pool gives for the rarity.
        /// </summary>
        internal static List<HexDef> Roll(Rarity r, Random rng) { return Pool(r); }
    }
}
