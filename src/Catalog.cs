/*
 * Builds the catalogue of upgrade cards, checks their effects and picks cards to offer. Build
 * registers every card through Add, which stores each one both in the ordered All list and in the
 * id lookup behind Get, so Build has to run before Get, Pool or Verify have anything to work with.
 * Verify then compares each card's effect kinds against the Wired set and logs the cards that use
 * a kind outside it. To offer a card, Eligible and CanOffer filter cards using shared state in
 * HexState, Effects and Compat. ChooseRarity then picks a tier bucket by fixed weights, and
 * PickWeighted picks one card from that bucket.
 */
using System;
using System.Collections.Generic;

namespace TallaDor
{
    /// <summary>card id -> def, plus per-rarity pools.</summary>
    internal static class Catalog
    {
        /// <summary>
        /// Cards in the order Build adds them; Pool, Roll and Verify keep that order. A repeated id
        /// would appear here twice, while map would keep only the later card.
        /// </summary>
        internal static readonly List<HexDef> All = new List<HexDef>();
        /// <summary>
        /// Lookup from card id to card, filled only by Add.
        /// </summary>
        static readonly Dictionary<string, HexDef> map = new Dictionary<string, HexDef>();
        /// <summary>
        /// A null id returns null instead of reaching TryGetValue, which would throw on a null key;
        /// an unknown id also returns null.
        /// </summary>
        internal static HexDef Get(string id) { HexDef d; return id != null && map.TryGetValue(id, out d) ? d : null; }

        /// <summary>
        /// Effects arrive as a flat kind/value sequence, so the call HexKind.CritHex, 0.25,
        /// HexKind.CritDmg, 1 becomes two entries, (CritHex, 0.25) and (CritDmg, 1.0).
        /// </summary>
        static HexDef Add(string id, string name, string desc, Rarity r, bool once, params object[] mods)
        {
            HexDef d = new HexDef { Id = id, Name = name, Desc = desc, R = r, Once = once };
            // Steps two at a time; with an odd count the unpaired last element fails i + 1 <
            // Length and is dropped. An even slot that is not a boxed HexKind makes the cast
            // throw.
            for (int i = 0; i + 1 < mods.Length; i += 2)
                d.Mods.Add(new KeyValuePair<HexKind, double>((HexKind)mods[i], Convert.ToDouble(mods[i + 1])));
            // map[id] overwrites rather than throwing, so a duplicate id does not stop start-up.
            All.Add(d); map[id] = d; return d;
        }

        // Kinds with a working engine hook. Anything else on a card is flagged by Verify.
        static readonly HashSet<HexKind> Wired = new HashSet<HexKind> {
          HexKind.HpFlat, HexKind.HpPct, HexKind.ShieldPct, HexKind.ShieldFromHp,
          HexKind.WalkPct, HexKind.JumpPct, HexKind.SailPct, HexKind.WarpPct,
          HexKind.RegenHpPct, HexKind.RegenShieldPct, HexKind.FleetAdd,
          HexKind.WeaponDmgPct, HexKind.DroneDmgPct, HexKind.DroneRofPct, HexKind.DroneDurPct,
          HexKind.RangePct, HexKind.MuzzleAdd, HexKind.PenetrationPct, HexKind.KillHp, HexKind.KillQuest,
          HexKind.StackBoost, HexKind.KineticToBlast, HexKind.BlastToEnergy, HexKind.StarLumPct,
          HexKind.Fractionator, HexKind.WarperRefund, HexKind.AmmoAll, HexKind.AmmoRofPct,
          HexKind.GrantMatrices, HexKind.RerollAllPrism, HexKind.LaserBoost,
          HexKind.CritHex, HexKind.CritDouble, HexKind.CritDmg, HexKind.CritProd,
          HexKind.SprayLight, HexKind.SprayHeavy,
          HexKind.KillBuff, HexKind.EjectorSpeed, HexKind.TurretBoost, HexKind.VeinGuard,
          HexKind.AssemblerSpeed, HexKind.RecipeFree, HexKind.BeltSpeed, HexKind.PowerCut,
          HexKind.WindBoost, HexKind.DropBoost, HexKind.StationMine, HexKind.GenBoost,
          HexKind.AllStatsPct, HexKind.TurretHpPct, HexKind.CraftRangePct, HexKind.PowerDrainPct,
          HexKind.AmmoDmgStack,
          HexKind.KillHealPct, HexKind.KillShieldPct,
          HexKind.LaserAlways, HexKind.LaserDmgPct, HexKind.LaserCostPct,
          HexKind.StackSizeMax, HexKind.TechSpeedPct, HexKind.WizardAllPct, HexKind.SlotAdd,
          HexKind.GoliathFlag, HexKind.CritEffectDouble,
          HexKind.ErodeEnemyHp,
          HexKind.CrownLayer,
          HexKind.EscapePlan, HexKind.FirstAid, HexKind.FateWeapon, HexKind.DamageTakenPct,
          HexKind.CritHealPct, HexKind.RefreshFree, HexKind.FreeDelete, HexKind.SprayProductPct, HexKind.SpraySpeedPct, HexKind.SprayPowerPct, HexKind.SolarSailPowerPct, HexKind.LonelyWarrior,
          HexKind.LabScience, HexKind.EndlessRecursion, HexKind.Transmute, HexKind.EarthAwakening, HexKind.ParallelResearch,
          HexKind.PowerOutputPct, HexKind.RayPowerOutputPct
        };

        /// <summary>Boot-time sanity check: every card with an unwired kind is called out here.</summary>
        internal static void Verify()
        {
            // Only the cards already in All are checked, so calling this before Build checks
            // nothing and logs a count of 0.
            foreach (HexDef d in All)
            {
                var kinds = new List<string>(); bool allOk = true;
                // Every kind on the card is collected, and the ones missing from Wired get a "(!)"
                // suffix, so the warning shows the card's whole effect list with the bad entries
                // marked.
                foreach (var m in d.Mods) { bool ok = Wired.Contains(m.Key); if (!ok) allOk = false; kinds.Add(m.Key + (ok ? "" : "(!)")); }
                // A card with no effects at all, or only wired ones, produces no warning.
                if (!allOk) Plugin.Log.LogWarning("hex NOT wired: " + d.Name + " [" + d.Id + "] " + string.Join(", ", kinds.ToArray()));
            }
            // This summary is logged even when warnings were logged above.
            Plugin.Log.LogInfo("verify done, hexes=" + All.Count);
        }

        /// <summary>
        /// Each call appends to All again, so calling it twice would put every card in All twice
        /// and let the second set replace the first in map.
        /// </summary>
        internal static void Build()
        {
            // Silver
            Add("weapon_all", "大力", "所有武器伤害系数+25%（动能/能量/爆破/电磁）", Rarity.Silver,
                false, HexKind.WeaponDmgPct, 0.25);
            Add("stack_boost", "叠角龙", "所有叠层数的海克斯，叠层效果+100%", Rarity.Silver,
                false, HexKind.StackBoost, 1);
            Add("crit_def", "会心防御", "获得25%暴击率，你可以使用你的暴击几率来进行会心防御，使你有一定几率来使所受伤害降低50%", Rarity.Silver,
                false, HexKind.CritHex, 0.25);
            Add("drone_all", "残暴之力", "地面战斗无人机/太空战舰获得+50%伤害、+60%攻击速度、+100%耐久度", Rarity.Silver,
                false, HexKind.DroneDmgPct, 0.5, HexKind.DroneRofPct, 0.6, HexKind.DroneDurPct, 1.0);
            Add("power_cut", "灵巧", "粒子对撞机和垂直发射井工作需要的电量-90%", Rarity.Silver,
                false, HexKind.PowerCut, 1.0);
            Add("never_stop_guide", "别停止引导", "所有传送带运载量+100%、分拣器往返速度+100%", Rarity.Silver,
                false, HexKind.BeltSpeed, 1.0);
            Add("vein", "注魔", "每次采矿消耗的矿物-100%，所有采矿设备（包括轨道采集器、抽水设备、抽油设备）效率+200%", Rarity.Silver,
                false, HexKind.VeinGuard, 2.0);
            Add("shield_from_hp", "由心及物", "额外增加相当于机甲耐久上限 200% 的机甲能量盾最大能量。", Rarity.Silver,
                false, HexKind.ShieldFromHp, 2.0);
            Add("kinetic_to_blast", "物理转魔法", "将动能伤害系数100%转化为爆破伤害系数，获得10%爆破伤害系数加成", Rarity.Silver,
                false, HexKind.KineticToBlast, 1.0);
            Add("blast_to_energy", "魔法转物理", "将爆破伤害系数100%转化为能量伤害系数，获得10%能量伤害系数加成", Rarity.Silver,
                false, HexKind.BlastToEnergy, 1.0);
            Add("zealot", "狂热者", "火力发电厂的发电功率+400%", Rarity.Silver,
                false, HexKind.GenBoost, 4.0);
            Add("move_all", "练腿日", "部分移速 +100%（包括低空飞行最大速度、太空航行最大速度、曲速飞行最大速度）", Rarity.Silver,
                false, HexKind.JumpPct, 1.0, HexKind.SailPct, 1.0, HexKind.WarpPct, 1.0);
            Add("turret", "家园卫士", "你的所有防御塔防御范围+100%、射击速度+100%、耐久度+500%", Rarity.Silver,
                false, HexKind.TurretBoost, 1.0, HexKind.TurretHpPct, 5.0);
            Add("purist", "纯粹主义者 - 术师", "你背包中的物品可以无限堆叠", Rarity.Silver,
                false, HexKind.StackSizeMax, 1.0);
            Add("regen_ocean", "海洋龙魂", "机甲耐久度和能量盾每秒分别回复1%和0.1%", Rarity.Silver,
                false, HexKind.RegenHpPct, 0.01, HexKind.RegenShieldPct, 0.001);
            Add("escape_plan", "逃跑计划", "当你的机甲耐久度小于1000时，瞬间获得1M临时能量盾和500%移速加成，持续1分钟。冷却时间30分钟", Rarity.Silver,
                false, HexKind.EscapePlan, 1.0);
            Add("lonely_warrior", "孤勇者", "当前星系恒星系中每多一名黑雾单位,增加0.01%攻击攻速(地面战斗无人机/太空战舰)、0.01%耐久度系数提升。", Rarity.Silver,
                false, HexKind.LonelyWarrior, 0.0001);
            // One of the cards added with once set to true. The Once flag is only stored on the
            // HexDef here; Eligible filters by the id in HexState.OnceDone instead.
            Add("transmute_gold", "质变：黄金阶", "获得1个随机黄金阶海克斯。", Rarity.Silver, true,
                HexKind.Transmute, 1.0);

            // Gold
            Add("hp_big", "星界躯体", "机甲耐久度+50000，机甲耐久度上限+10%，所有武器伤害系数-10%", Rarity.Gold,
                false, HexKind.HpFlat, 50000, HexKind.HpPct, 0.1, HexKind.WeaponDmgPct, -0.1);
            Add("wicked", "超凡邪恶", "每使用一发弹药，获得0.05%对应的武器伤害系数", Rarity.Gold,
                false, HexKind.AmmoDmgStack, 0.0005);
            Add("kill_hp", "任务：钢化你心", "机甲弹药、机甲激光、地面战斗无人机或太空战舰每击杀1个黑雾，机甲耐久度上限+5（可无限叠）。防御塔击杀不计入。", Rarity.Gold,
                false, HexKind.KillHp, 5);
            Add("range", "更万用的瞄准镜", "地面战斗无人机、太空战舰射程 +75%", Rarity.Gold,
                false, HexKind.CraftRangePct, 0.75);
            Add("penetrate", "穿针引线", "无视黑雾100%护甲、50%减伤效果", Rarity.Gold,
                false, HexKind.PenetrationPct, 1.0);
            Add("fractionator", "易损", "分馏塔产出概率 ×50（上限 100%）", Rarity.Gold,
                false, HexKind.Fractionator, 1.0);
            Add("crown_weight", "王冠之重", "每击杀1000个黑雾单位，获得一层王冠效果（4%全属性提升和8%移速减少）。死亡后失去50%层数", Rarity.Gold,
                false, HexKind.CrownLayer, 1.0);
            Add("grant_matrix", "捐赠", "领取时，生产配方已解锁的矩阵各获得100000个。", Rarity.Gold, true,
                HexKind.GrantMatrices, 100000);
            Add("crit_dmg", "升级：无尽之刃", "获得25%暴击率，你造成的伤害可以产生暴击，暴击伤害为原伤害的两倍", Rarity.Gold,
                false, HexKind.CritHex, 0.25, HexKind.CritDmg, 1);
            Add("kill_buff", "杀戮时间到了", "右键点击激活；2分钟内，你造成的所有伤害翻倍。冷却时间10分钟", Rarity.Gold,
                false, HexKind.KillBuff, 1);
            Add("warper_refund", "狙神飞星", "星际运输船消耗翘曲器后自动返还", Rarity.Gold,
                false, HexKind.WarperRefund, 1);
            Add("spray_light", "虚幻武器", "增产剂的额外产出效果翻倍，增产剂的加速生产效果翻倍", Rarity.Gold,
                false, HexKind.SprayProductPct, 1, HexKind.SpraySpeedPct, 1);
            Add("station_mine", "坦克引擎", "运输站的每个已设物品槽独立采集本星球资源。固矿按全部同种矿点同时开采，油类按同种油井总流速的5倍，海洋按100台抽水机计算。享受采矿速度和注魔加成。", Rarity.Gold,
                false, HexKind.StationMine, 1);
            Add("ejector", "神射法师", "太阳帆弹射器 / 火箭发射井发射速度+400%；太阳帆功率+100%", Rarity.Gold,
                false, HexKind.EjectorSpeed, 1, HexKind.SolarSailPowerPct, 1);
            Add("wind", "神圣干预", "所有行星的风能利用率/光能利用率+1000%", Rarity.Gold,
                false, HexKind.WindBoost, 1);
            Add("critical_chance", "关键暴击", "获得50%暴击率。", Rarity.Gold,
                false, HexKind.CritHex, 0.5);
            Add("super_brain", "超强大脑", "同时推进至多三项满足前置条件的队列科技，研究所需矩阵减半。获得20分钟游戏时间后随机变成另一张黄金海克斯。", Rarity.Gold,
                false, HexKind.ParallelResearch, 1);
            Add("lightning_strikes", "闪电打击", "弹药仓内弹药的射击速度+200%，射程+60%。", Rarity.Gold,
                false, HexKind.AmmoRofPct, 2, HexKind.RangePct, 0.6);
            Add("transmute_prism", "质变：棱彩阶", "获得1个随机棱彩阶海克斯。", Rarity.Gold, true,
                HexKind.Transmute, 1.0);

            // Prism
            Add("laser_only", "回归基本功", "无法使用弹药仓和地面编队，太空战舰伤害 +20%、激光武器伤害+1000%、激光武器充能速度+1000%、激光武器范围+500%", Rarity.Prism,
                false, HexKind.LaserBoost, 1);
            Add("pandora", "潘朵拉的盒子", "将你的所有海克斯变为随机的棱彩阶海克斯。", Rarity.Prism, true,
                HexKind.RerollAllPrism, 1);
            Add("crit_double", "大腕", "获得25%暴击率，你的暴击海克斯暴击效果翻倍", Rarity.Prism,
                false, HexKind.CritHex, 0.25, HexKind.CritEffectDouble, 1);
            Add("wizard_hat", "任务：沃格勒特的巫师帽", "任务:生产1B个宇宙矩阵。奖励：所有海克斯效果提高100%。", Rarity.Prism,
                false, HexKind.WizardAllPct, 1);
            Add("recipe_free", "尤里卡", "制造厂/星际组装厂在制造原材料至少3种的配方时，免除第3种原材料的消耗", Rarity.Prism,
                false, HexKind.RecipeFree, 1);
            Add("crit_prod", "珠光护手", "获得25%暴击率，你的冶炼设备/制造台/星际组装厂产出可以暴击(暴击时产出翻倍)", Rarity.Prism,
                false, HexKind.CritHex, 0.25, HexKind.CritProd, 1);
            Add("star_lum", "歌利亚巨人", "所有恒星功效系数翻倍", Rarity.Prism,
                false, HexKind.StarLumPct, 1);
            Add("ammo_all", "多重射击", "你的所有弹药仓可以同时激活开火；所有弹药攻击速度翻倍", Rarity.Prism,
                false, HexKind.AmmoAll, 1, HexKind.AmmoRofPct, 1);
            Add("crown_me", "尊我为王", "获得一个随机的棱彩阶海克斯并获得一个海克斯槽位（每局游戏限一次）", Rarity.Prism, true,
                HexKind.SlotAdd, 1);
            Add("overload", "超负荷", "所有建筑生产效率+200%，建筑耗电量+50%", Rarity.Prism,
                false, HexKind.AssemblerSpeed, 2, HexKind.PowerDrainPct, 0.5);
            Add("drop", "夺金", "黑雾掉落 +4000%，但黑雾耐久度 +75%", Rarity.Prism,
                false, HexKind.DropBoost, 40);
            // The id "goliath" is special-cased twice below: Eligible drops it unless Compat.Mms
            // is true, and PickWeighted gives it weight 1 against 5 for other cards.
            Add("goliath", "飞升仪式", "(抽中概率为其他棱彩的1/5，且必须拥有MoreMegaStructure这个mod才进入到抽奖池)。你的巨构能量不会被黑雾窃取；物质解压器可以产生煤矿和石矿且生产速度翻倍；科学枢纽可以接受的太阳帆；折跃厂广播阵列中的星际物流飞船不消耗能量且曲速场的半径翻倍；星际组装厂额外增加八个槽位；晶体重构器可以生产所有稀有资源；恒星炮的冷却时间减半。", Rarity.Prism,
                false, HexKind.GoliathFlag, 1);
            Add("spray_heavy", "秘术冲拳", "设备生产的产物自动获得三级喷涂，手动取货和分拣器出料都保留喷涂。增产剂带来的额外电耗降低75%。", Rarity.Prism,
                false, HexKind.SprayHeavy, 1, HexKind.SprayPowerPct, -0.75);
            Add("double_shot", "双刀流", "无人机每次攻击发射三发", Rarity.Prism,
                false, HexKind.MuzzleAdd, 2);
            Add("fleet_baron", "男爵之手", "地面/太空编队数量+4；地面战斗无人机/太空战舰伤害+25%", Rarity.Prism,
                false, HexKind.FleetAdd, 4, HexKind.DroneDmgPct, 0.25);
            Add("kill_quest", "任务：海牛阿福的勇士", "任务：击杀10000个黑雾单位。奖励：全部属性提高100%。", Rarity.Prism,
                false, HexKind.KillQuest, 10000, HexKind.AllStatsPct, 1.0);
            Add("mad_scientist", "科学狂人", "矩阵研究站的制造速度和研究速度+500%，矩阵研究站产出的矩阵翻倍", Rarity.Prism,
                false, HexKind.LabScience, 5);
            Add("endless_recursion", "无限循环往复", "单原料配方免除原料消耗，双原料配方每批有50%概率免除原料消耗。免费批次支持浓缩生产倍率。", Rarity.Prism,
                false, HexKind.EndlessRecursion, 0.5);
            // CanOffer only lets this id through when at least 3 slots are free.
            Add("transmute_chaos", "质变：混沌", "获得3个随机海克斯(不包括 质变：混沌)。", Rarity.Prism, true,
                HexKind.Transmute, 3.0);
            Add("earth_awakening", "大地苏醒", "右键激活，在当前星球的空旷陆地上随机生成一种本星球没有的固体矿脉。含20个矿点，每点储量为10,000 × 开局资源倍率。每颗星球最多3次，成功后冷却20分钟。", Rarity.Prism,
                false, HexKind.EarthAwakening, 1);
            Add("electric_field", "电涌力场", "所有发电设备的发电功率+100%，射线接收站（射线重构站）发电功率额外+400%。", Rarity.Prism,
                false, HexKind.PowerOutputPct, 1, HexKind.RayPowerOutputPct, 4);
        }

        /// <summary>
        /// Linear scan of All that returns a new list each call, so callers may change the result
        /// without touching the catalogue.
        /// </summary>
        internal static List<HexDef> Pool(Rarity r)
        {   var o = new List<HexDef>(); foreach (var d in All) if (d.R == r) o.Add(d); return o; }

        /// <summary>
        /// Returns the same result as Pool(r): every card of that tier, in Build order.
        /// </summary>
        internal static List<HexDef> Roll(Rarity r, System.Random rng)
        {
            return Pool(r);
        }

        /// <summary>
        /// Requires a non-null card whose id is not in HexState.OnceDone. For the goliath card,
        /// Compat.Mms must also be true; every other id skips that check.
        /// </summary>
        internal static bool Eligible(HexDef card)
        {
            return card != null && !HexState.OnceDone.Contains(card.Id)
                && (card.Id != "goliath" || Compat.Mms);
        }

        /// <summary>
        /// Adds one rule to Eligible for transmute_chaos, which is described as granting 3 cards.
        /// Effects.Slots() minus HexState.Owned.Count must be at least 3. For example, 6 and 4 give
        /// 2, so the card is not offered.
        /// </summary>
        internal static bool CanOffer(HexDef card)
        {
            return Eligible(card) && (card.Id != "transmute_chaos" || Effects.Slots() - HexState.Owned.Count >= 3);
        }

        /// <summary>
        /// Weights follow the index order of the buckets, which is the int value of each card's
        /// Rarity. The code only works if those values are 0, 1 and 2, because any other value
        /// would index outside the buckets array.
        /// </summary>
        internal static List<HexDef> ChooseRarity(List<HexDef> candidates, System.Random random)
        {
            int[] weights = { 62, 30, 8 };
            var buckets = new List<HexDef>[] { new List<HexDef>(), new List<HexDef>(), new List<HexDef>() };
            foreach (HexDef card in candidates) buckets[(int)card.R].Add(card);
            // Only non-empty buckets count toward the total, so an empty tier passes its chance on
            // to the others. For example, with only buckets 0 and 2 filled, total is 62 + 8 = 70.
            int total = 0; for (int i = 0; i < weights.Length; i++) if (buckets[i].Count > 0) total += weights[i];
            // No candidates means total is 0, and the same (empty) list that came in is returned
            // instead of calling Next(0).
            if (total == 0) return candidates;
            // Next(total) returns a value from 0 to total - 1. Continuing the example, 0 to 61
            // selects bucket 0 and 62 to 69 selects bucket 2.
            int roll = random.Next(total);
            for (int i = 0; i < weights.Length; i++)
            {
                if (buckets[i].Count == 0) continue;
                roll -= weights[i];
                // The returned list is the bucket itself, holding only the candidates of that
                // tier.
                if (roll < 0) return buckets[i];
            }
            // Never reached, because roll starts below total and total is the sum of the weights
            // subtracted in the loop.
            throw new InvalidOperationException("Invalid rarity weight");
        }

        /// <summary>
        /// Draws one card with weight 5, or 1 for goliath, so goliath is a fifth as likely as any
        /// other single card. With goliath plus 9 others, total is 46: goliath wins with 1/46 and
        /// each other card with 5/46.
        /// </summary>
        internal static HexDef PickWeighted(List<HexDef> cards, System.Random random)
        {
            // An empty list returns null instead of calling Next(0).
            if (cards.Count == 0) return null;
            int total = 0;
            foreach (HexDef card in cards) total += card.Id == "goliath" ? 1 : 5;
            int roll = random.Next(total);
            foreach (HexDef card in cards)
            {
                roll -= card.Id == "goliath" ? 1 : 5;
                // Cards are tested in list order, so each card owns a contiguous range of rolls of
                // the same size as its weight.
                if (roll < 0) return card;
            }
            // Never reached, because the weights subtracted here add up to the same total that
            // bounded the roll.
            throw new InvalidOperationException("Invalid card weight");
        }
    }
}
