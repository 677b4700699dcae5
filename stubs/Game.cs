// Stand-in for the game's own types, as the plug-in uses them (global namespace, as in the game):
// the inventory slot with its Draw overloads, the item data classes, stats, the game's
// localization (Loc), the shown-value formula and the camera. No game rules are rebuilt: an item
// carries the values the game would show, and Draw only shows an item's name.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One inventory slot. The plug-in patches the three Draw overloads.</summary>
public class UIInventoryItem : MonoBehaviour
{
    public TMP_Text Name = new TextMeshProUGUI();
    public Image Sprite = new Image();
    public IInfoDrawable? Data;

    /// <summary>The slot's own highlight, kept so the host can show it.</summary>
    public bool Highlighted { get; private set; }

    public void SetHighlight(bool value) => Highlighted = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(IInfoDrawable data, bool refresh) => Show(data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(EquipData data, bool refresh) => Show(data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw(ArtifactData data, bool refresh) => Show(data);

    private void Show(IInfoDrawable data)
    {
        Data = data;
        Name.text = data.Name;
    }
}

public class CameraController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}

/// <summary>Base of every item the inventory draws; Name is what the slot label shows.</summary>
public class IInfoDrawable : Il2CppObjectBase
{
    public string Name = "";
}

public class RefinableItemData : IInfoDrawable
{
    public string Id = "";
    public string UID = "";
    public int Refine;
}

public class EquipData : RefinableItemData
{
    public Il2CppSystem.Collections.Generic.List<string> Cards = new();
    public Il2CppSystem.Collections.Generic.List<StatData> Substats = new();
    /// <summary>The values the game shows for the substats (what Formula.GetSubstats returns).</summary>
    public Il2CppSystem.Collections.Generic.List<StatValue> Shown = new();
}

public class ArtifactData : RefinableItemData
{
    public string Slot = "";
    public Il2CppSystem.Collections.Generic.List<StatData> Substats = new();
    public Il2CppSystem.Collections.Generic.List<StatValue> Shown = new();
}

public class GemData : RefinableItemData
{
}

public class CosmeticData : RefinableItemData
{
}

public class StackableItemData : IInfoDrawable
{
    public string Id = "";
    public int Count;
}

public class CardData : StackableItemData
{
}

public class ConsumableData : StackableItemData
{
}

public class JunkData : StackableItemData
{
}

public enum InventoryItemType
{
    Junk = 0,
    Consumables = 1,
    Equipment = 2,
    Artifact = 3,
    Cards = 4,
    Gems = 5,
    Cosmetic = 6,
}

/// <summary>Stat ids, each named after its label; the last four are the other names the code uses.</summary>
public enum StatType
{
    STR = 0, VIT = 1, AGI = 2, DEX = 3, INT = 4, LUK = 5, AllStats = 6, HP = 7, MP = 8, ATK = 9, MATK = 10,
    DEF = 11, MDEF = 12, Hit = 13, Flee = 14, Crit = 15, FlatDef = 16, FlatMdef = 17, WeaponElement = 18,
    ArmorElement = 19, HealthOnHit = 20, ManaOnHit = 21, KillLeech = 22, KillMPLeech = 23, Splash = 24,
    Range = 25, StatusImmune = 26, AutocastHit = 39, AutocastAttack = 40, AutocastChance = 41,
    GrantSkill = 42, SkillLevel = 43, DamageToElement = 44, DamageToBoss = 45, DamageElement = 46,
    DamageMelee = 47, DamageMagic = 48, SkillDamage = 49, CostSkill = 50, CooldownSkill = 51,
    CritDamage = 52, ElementResist = 53, AtkWeapon = 54, MatkWeapon = 55, DamageFromElement = 56,
    DamageFromMagic = 57, DamageFromMelee = 58, HpRegen = 59, HpRegenMax = 60, MpRegen = 61,
    MpRegenMax = 62, AtkSpd = 63, CastSpd = 64, MoveSpd = 65, AfterCastDelay = 66, Healing = 67,
    HealingReceived = 68, AtkMult = 69, MatkMult = 70, HpMult = 71, MpMult = 72, DefMult = 73,
    MdefMult = 74, HpRegenMult = 75, MpRegenMult = 76, FleeMult = 77, HitMult = 78, CritMult = 79,
    DoubleAttack = 80, EnergyShield = 81, FreeCastMove = 82, FreeCastAtk = 83, SpellEcho = 84, Block = 85,
    ReflectDamage = 86, DualWield = 87, ExpRate = 88, DropRate = 89, MPCost = 90, LifeBond = 91,
    SummonStatShare = 92, SummonDamageShare = 93, ReflectSpell = 94, BlockShield = 95, RangeWand = 96,
    LeechChance = 97, Leech = 98, LeechMpChance = 99, LeechMp = 100, WeightLimit = 101, DamageRanged = 102,
    DamageFromRanged = 103, SkillCooldown = 104, SkillDuration = 105, SkillArea = 106, SkillHits = 107,
    SkillCost = 108, HpRegenRate = 113, MpRegenRate = 114, CritDef = 120, PerfectDodge = 121, Chain = 130,
    DamageStatus = 142, MatkPerStr = 151, AtkPerStr = 152, AtkSpdMult = 159, CastSpdMult = 160,
    MoveSpdMult = 161, SkillCharges = 162, AutoFire = 163, DamageCloseRange = 164, DamageFarRange = 165,
    DamageToSummons = 166, DamageFromSummons = 167, SummonSpellEcho = 168, SummonDamage = 169,
    SummonDamageReduction = 170, SummonLeech = 171, SummonCostShare = 172, SummonHit = 173,
    SummonAutoattackDamage = 174, SummonResist = 175, SiphonHp = 176, SiphonMp = 177, HealShare = 178,
    DeathShare = 179, AutocastDeath = 180, AutocastKill = 181, CooldownRecovery = 182,
    StatusMaxStacks = 183, TwohandedStanceBonus = 184, AtkSpdLimit = 185, AutoattackMatk = 186,
    CastTimeReduction = 187, CastTimeReductionLimit = 188, CastRange = 189, DodgeRecovery = 190,
    AtkSpdFlat = 191, ThreatMult = 192, DefPierce = 193, MdefPierce = 194, PerfectHit = 195,
    HealingToBarrier = 196, SkillPull = 197, SkillDamageLowHp = 198, SkillRange = 199,
    SkillInstances = 200, SkillCrit = 201, SkillLeap = 202, SkillThreat = 203, SkillCastTimeMult = 204,
    SkillHitsMult = 205, SkillDurationMult = 206, SkillDamageReceived = 207, SkillDamageVsStatus = 208,
    SkillReplace = 209, StatusReplace = 210, StatusDuration = 211, SkillMaxInstances = 212,
    SkillAutocast = 213, SkillApplyStatus = 214, SkillConsumeStatus = 215, SkillRecoverHp = 216,
    SkillRecoverMp = 217, DamageVsStatus = 218, SetAtkSpd = 219,
    Attack = ATK, CRATE = Crit,
}

/// <summary>One substat roll (0–100) of an item.</summary>
public class StatData : Il2CppObjectBase
{
    public StatType Type;
    public float Value;
}

/// <summary>A stat as the game shows it.</summary>
public class StatValue : Il2CppObjectBase
{
    public StatValue(StatType type, float value, string name)
    {
        Type = type;
        Value = value;
        Name = name;
    }

    public StatType Type;
    public float? Value;
    public string Name;

    /// <summary>Takes the stat's label from the loaded language, or leaves Name as it is.</summary>
    public void CalibrateName()
    {
        if (Loc.TryGet("stat." + Type, out var label))
            Name = label;
    }
}

public static class Formula
{
    public static Il2CppSystem.Collections.Generic.List<StatValue> GetSubstats(EquipData data) => data.Shown;

    public static Il2CppSystem.Collections.Generic.List<StatValue> GetSubstats(ArtifactData data) => data.Shown;
}

/// <summary>The game's localization: key to text tables, one per language, English the fallback.</summary>
public static class Loc
{
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();
    private static Dictionary<string, string>? _current;

    /// <summary>Null until a language is loaded.</summary>
    public static string? Config { get; private set; }

    public static Il2CppSystem.Action? OnLanguageChanged;

    public static bool TryGet(string key, out string value) => Lookup(_current, key, out value);

    public static bool TryGetEnglish(string key, out string value) =>
        Lookup(Tables.GetValueOrDefault("en"), key, out value);

    /// <summary>Host side: loads a language's table, switches to it and tells the listeners.</summary>
    public static void LoadLanguage(string language, Dictionary<string, string> table)
    {
        Tables[language] = table;
        _current = table;
        Config = language;
        OnLanguageChanged?.Invoke();
    }

    private static bool Lookup(Dictionary<string, string>? table, string key, out string value)
    {
        value = "";
        return table != null && table.TryGetValue(key, out value!);
    }
}
