// Stand-in for the game's assembly (Assembly-CSharp): UI — root, mecha window, machine windows, planet
// detail, tech tree, fleet panel, tips and input. Written from the mod's calls only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static partial class VFInput
{
    public static bool escape;
    public static void UseEscape() => escape = false;
}

public partial class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Transform buttonTipTransform;

    /// <summary>Builds the root once: game UI with a closed mecha window and a planet detail panel.</summary>
    public static UIRoot Create()
    {
        instance = new GameObject("UI Root", typeof(RectTransform)).AddComponent<UIRoot>();
        instance.buttonTipTransform = new GameObject("Button Tips", typeof(RectTransform)).transform;
        instance.buttonTipTransform.SetParent(instance.transform, false);
        UIGame game = instance.uiGame = NewChild<UIGame>(instance.transform, "Game UI");
        game.mechaWindow = NewChild<UIMechaWindow>(game.transform, "Mecha Window");
        game.mechaWindow._OnCreate();
        game.mechaWindow.gameObject.SetActive(false);
        game.planetDetail = NewChild<UIPlanetDetail>(game.transform, "Planet Detail");
        game.fleetPanel = NewChild<UIZS_FleetPanel>(game.transform, "Fleet Panel");
        game.fleetPanel._OnCreate();
        if (Configs.builtin == null)
        {
            var tipPrefab = new GameObject("Button Tip Prefab", typeof(RectTransform));
            tipPrefab.SetActive(false);
            Configs.builtin = new Configs { uiButtonTipPrefab = tipPrefab.AddComponent<UIButtonTip>() };
        }
        return instance;
    }

    internal static T NewChild<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>Escape closes the open mecha window and consumes the key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EscapeInputLogic()
    {
        // Only the mecha window is closed by escape in this stub, whereas the game's escape
        // handling also closes other open windows.
        if (!VFInput.escape) return;
        UIMechaWindow window = uiGame != null ? uiGame.mechaWindow : null;
        if (window == null || !window.gameObject.activeSelf) return;
        window._Close();
        VFInput.UseEscape();
    }
}

public partial class UIGame : MonoBehaviour
{
    public UIMechaWindow mechaWindow;
    public UIPlanetDetail planetDetail;
    public UIZS_FleetPanel fleetPanel;
}

public partial class UIBlockZone : MonoBehaviour
{
    public bool isWindow;
}

public partial class UIGridSplit : MonoBehaviour
{
    public static bool opened;
}

public partial class UIRealtimeTip : MonoBehaviour
{
    /// <summary>Every popup text, in order.</summary>
    public static readonly List<string> popups = new List<string>();
    /// <summary>
    /// This stub only appends the text to popups and ignores sound and delay, whereas the game
    /// shows the tip on screen.
    /// </summary>
    public static void Popup(string text, bool sound, int delay) => popups.Add(text);
}

public partial class UIButtonTip : MonoBehaviour
{
    public Text titleText, tipText;
    public Transform anchor;

    void Awake()
    {
        titleText = UIRoot.NewChild<Text>(transform, "title");
        tipText = UIRoot.NewChild<Text>(transform, "text");
    }

    public static UIButtonTip Create(bool titleOnly, string title, string text, int corner, Vector2 offset, int width,
        Transform anchor, string extraTitle, string extraText)
    {
        UIButtonTip tip = UIRoot.NewChild<UIButtonTip>(UIRoot.instance.buttonTipTransform, "button-tip");
        tip.SetTip(titleOnly, title, text, corner, offset, width, anchor, extraTitle, extraText);
        return tip;
    }

    public void SetTip(bool titleOnly, string title, string text, int corner, Vector2 offset, int width,
        Transform anchor, string extraTitle, string extraText)
    {
        // Only the anchor, title and text are kept. Corner, offset, width and the extra title and
        // text are ignored, although the game uses them to place, size and extend the tip.
        this.anchor = anchor;
        titleText.text = title;
        tipText.text = titleOnly ? "" : text;
    }
}

public partial class UIMechaWindow : MonoBehaviour
{
    public RectTransform rectTrans;
    public Text collapseFleetButtonText;
    public RectTransform fleetGroup;
    public Button[] fleetPageButtons;
    public Text hpText;
    public Color blue1TextColor = new Color(0.38f, 0.78f, 1f);
    public Color normalTextColor0 = new Color(0.85f, 0.85f, 0.85f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnCreate()
    {
        rectTrans = (RectTransform)transform;
        rectTrans.sizeDelta = new Vector2(600f, 400f);
        collapseFleetButtonText = UIRoot.NewChild<Text>(transform, "collapse-fleet-button");
        fleetGroup = (RectTransform)UIRoot.NewChild<Image>(transform, "fleet-group").transform;
        hpText = UIRoot.NewChild<Text>(transform, "hp-value");
        fleetPageButtons = new Button[2];
        for (int i = 0; i < fleetPageButtons.Length; i++)
            fleetPageButtons[i] = UIRoot.NewChild<Button>(fleetGroup, "fleet-page-" + i);
    }

    public void _Open()
    {
        gameObject.SetActive(true);
        UpdateProps();
    }

    public void _Close() => gameObject.SetActive(false);

    /// <summary>Durability in points (hp / 100) of the applied maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProps()
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        if (mecha == null) return;
        hpText.text = (mecha.hp / 100).ToString() + " / " + (mecha.hpMaxApplied / 100).ToString();
    }
}

public partial class UIMechaEnergy : MonoBehaviour
{
    public Text hpText;

    void Awake() => hpText = UIRoot.NewChild<Text>(transform, "hp-percent");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        if (mecha == null) return;
        hpText.text = (mecha.hp * 100L / Math.Max(1, mecha.hpMaxApplied)).ToString() + "%";
    }
}

public partial class UIZS_MechaStatBars : MonoBehaviour
{
    public Text hpText;

    void Awake() => hpText = UIRoot.NewChild<Text>(transform, "hp-points");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        if (mecha == null) return;
        hpText.text = (mecha.hp / 100).ToString();
    }
}

public partial class UIMechaMoveTip : MonoBehaviour
{
    /// <summary>True below a fifth of the applied maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckMechaHealthLow()
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        return mecha != null && mecha.hp < mecha.hpMaxApplied / 5;
    }
}

public partial class UIMechaEditor : MonoBehaviour
{
    /// <summary>Recalculates the mecha after an edit: durability is clamped to the applied maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalcMechaProperty()
    {
        Mecha mecha = GameMain.mainPlayer?.mecha;
        if (mecha == null) return;
        int cap = mecha.hpMaxApplied;
        if (mecha.hp > cap) mecha.hp = cap;
    }
}

public partial class UIAssemblerWindow : MonoBehaviour
{
    public FactorySystem factorySystem;
    public int assemblerId;

    /// <summary>Moves the first product's output stack to the player's package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProductIcon0Click()
    {
        Player player = GameMain.mainPlayer;
        if (player == null || factorySystem == null) return;
        ref AssemblerComponent assembler = ref factorySystem.assemblerPool[assemblerId];
        int[] products = assembler.recipeExecuteData?.products;
        if (products == null || products.Length < 1 || assembler.produced[0] <= 0) return;
        player.TryAddItemToPackage(products[0], assembler.produced[0], 0, true, 0, false);
        assembler.produced[0] = 0;
    }

    /// <summary>Moves the second product's output stack to the player's package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProductIcon1Click()
    {
        Player player = GameMain.mainPlayer;
        if (player == null || factorySystem == null) return;
        ref AssemblerComponent assembler = ref factorySystem.assemblerPool[assemblerId];
        int[] products = assembler.recipeExecuteData?.products;
        if (products == null || products.Length < 2 || assembler.produced[1] <= 0) return;
        player.TryAddItemToPackage(products[1], assembler.produced[1], 0, true, 0, false);
        assembler.produced[1] = 0;
    }
}

public partial class UILabWindow : MonoBehaviour
{
    public FactorySystem factorySystem;
    public int labId;
    public Text speedText;

    void Awake() => speedText = UIRoot.NewChild<Text>(transform, "research-speed");

    /// <summary>Shows the research rate: techSpeed hashes per second, per minute.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        GameHistoryData history = GameMain.history;
        if (history == null) return;
        float perMinute = history.techSpeed * 60f;
        speedText.text = perMinute.ToString("0.##") + " H/min";
    }

    /// <summary>Moves the lab's produced matrices to the player's package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProductButtonClick()
    {
        Player player = GameMain.mainPlayer;
        if (player == null || factorySystem == null) return;
        ref LabComponent lab = ref factorySystem.labPool[labId];
        int[] products = lab.recipeExecuteData?.products;
        if (products == null || products.Length < 1 || lab.produced[0] <= 0) return;
        player.TryAddItemToPackage(products[0], lab.produced[0], 0, true, 0, false);
        lab.produced[0] = 0;
    }
}

public partial class UIFractionatorWindow : MonoBehaviour
{
    public FactorySystem factorySystem;
    public PlanetFactory factory;
    public int fractionatorId;

    /// <summary>Hands both output slots to the player's package: the fluid with its inc, the product with none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProductUIButtonClick()
    {
        Player player = GameMain.mainPlayer;
        if (player == null || factorySystem == null) return;
        ref FractionatorComponent fractionator = ref factorySystem.fractionatorPool[fractionatorId];
        int fluidInc = fractionator.fluidOutputInc, productInc = 0;
        if (fractionator.fluidOutputCount > 0)
        {
            player.TryAddItemToPackage(fractionator.fluidId, fractionator.fluidOutputCount, fluidInc, true, 0, false);
            fractionator.fluidOutputCount = 0;
            fractionator.fluidOutputInc = 0;
        }
        if (fractionator.productOutputCount > 0)
        {
            player.TryAddItemToPackage(fractionator.productId, fractionator.productOutputCount, productInc, true, 0, false);
            fractionator.productOutputCount = 0;
        }
    }
}

public partial class UIPowerGeneratorWindow : MonoBehaviour
{
    public PowerSystem powerSystem;
    public PlanetFactory factory;
    public int generatorId;
    public Text powerText;

    void Awake() => powerText = UIRoot.NewChild<Text>(transform, "generation");

    /// <summary>Shows the generation in watts (energy per tick × 60).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        if (powerSystem == null) return;
        PowerGeneratorComponent generator = powerSystem.genPool[generatorId];
        powerText.text = (generator.genEnergyPerTick * 60L).ToString("N0") + " W";
    }

    /// <summary>Takes the receiver's whole products: into the empty hand, else into the package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProductButtonClick()
    {
        Player player = GameMain.mainPlayer;
        if (player == null || powerSystem == null) return;
        ref PowerGeneratorComponent generator = ref powerSystem.genPool[generatorId];
        int count = (int)generator.productCount;
        if (generator.productId == 0 || count <= 0) return;
        if (player.inhandItemId != 0)
            player.TryAddItemToPackage(generator.productId, count, 0, true, 0, false);
        else
        {
            player.inhandItemId = generator.productId;
            player.inhandItemCount = count;
            player.SetHandItemInc_Unsafe(0);
        }
        generator.productCount -= count;
    }
}

public partial class UIStorageGrid : MonoBehaviour
{
    public StorageComponent storage;

    /// <summary>
    /// An empty hand picks the slot up; a held stack is put into an empty or matching slot up to the
    /// slot's stack size, its inc split in proportion.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGridMouseDown(int index)
    {
        Player player = GameMain.mainPlayer;
        if (storage == null || player == null || index < 0 || index >= storage.size) return;
        ref StorageComponent.GRID grid = ref storage.grids[index];
        int hand = player.inhandItemId;
        if (hand == 0)
        {
            if (grid.count <= 0) return;
            player.inhandItemId = grid.itemId;
            player.inhandItemCount = grid.count;
            player.inhandItemInc = grid.inc;
            grid.itemId = 0;
            grid.count = 0;
            grid.inc = 0;
            return;
        }
        if (grid.itemId != 0 && grid.itemId != hand || grid.filter != 0 && grid.filter != hand) return;
        if (grid.itemId == 0)
        {
            grid.itemId = hand;
            grid.stackSize = StorageComponent.itemStackCount[hand];
        }
        int move = Math.Min(player.inhandItemCount, grid.stackSize - grid.count);
        if (move <= 0) return;
        int inc = (int)((long)player.inhandItemInc * move / player.inhandItemCount);
        grid.count += move;
        grid.inc += inc;
        player.inhandItemCount -= move;
        player.inhandItemInc -= inc;
        if (player.inhandItemCount == 0) player.inhandItemId = 0;
    }
}

public partial class UIResAmountEntry : MonoBehaviour
{
    public int index;
    public int refId;
    public bool observed;
    public bool rare;
    public string label;
    public string tip;
    public string overrideLabel;
    public Text labelText, valueText;
    public Image iconImage;
    string value;

    void Awake()
    {
        iconImage = UIRoot.NewChild<Image>(transform, "icon");
        labelText = UIRoot.NewChild<Text>(transform, "label");
        valueText = UIRoot.NewChild<Text>(transform, "value");
    }

    /// <summary>The amount shown; an unobserved row shows "?".</summary>
    public string valueString
    {
        get => value;
        set { this.value = value; Refresh(); }
    }

    public void SetInfo(int index, string label, Sprite icon, string tip, bool rare, bool observed, string value)
    {
        this.index = index;
        this.label = label;
        this.tip = tip;
        this.rare = rare;
        this.observed = observed;
        iconImage.sprite = icon;
        valueString = value;
    }

    public void SetIndex(int index) => this.index = index;

    public void SetObserved(bool observed)
    {
        this.observed = observed;
        Refresh();
    }

    void Refresh()
    {
        labelText.text = string.IsNullOrEmpty(overrideLabel) ? label : overrideLabel;
        valueText.text = observed ? value : "?";
    }
}

public partial class UIPlanetDetail : MonoBehaviour
{
    public PlanetData planet;
    // The wind and light row icons (assets of the window in the game).
    public Sprite sprite8 = new Sprite { name = "wind" }, sprite9 = new Sprite { name = "light" };
    public int resCount;
    public int highlightVeinType;
    List<UIResAmountEntry> entries = new List<UIResAmountEntry>();
    UIResAmountEntry tipEntry, windEntry, lightEntry;

    /// <summary>Rebuilds the rows for planet: wind, light, one per vein type present, then a tip row.</summary>
    public void OnPlanetDataSet()
    {
        foreach (UIResAmountEntry old in entries) Destroy(old.gameObject);
        entries.Clear();
        tipEntry = windEntry = lightEntry = null;
        if (planet != null)
        {
            windEntry = AddRow("Wind", sprite8, 0);
            lightEntry = AddRow("Light", sprite9, 0);
            var types = new SortedSet<int>();
            if (planet.runtimeVeinGroups != null)
                foreach (VeinGroup group in planet.runtimeVeinGroups)
                    if (group.count > 0) types.Add((int)group.type);
            foreach (int type in types)
            {
                VeinProto proto = LDB.veins.Select(type);
                UIResAmountEntry entry = AddRow(proto?.name, proto?.iconSprite, type);
                entry.tip = proto?.description;
                SetupVeinHighlightButton(entry, type);
            }
            if (types.Count > 0) tipEntry = AddRow("Click a mineral to highlight its veins", null, 0);
        }
        SetResCount(entries.Count);
        RefreshDynamicProperties();
    }

    UIResAmountEntry AddRow(string label, Sprite icon, int refId)
    {
        UIResAmountEntry entry = GetEntry();
        entry.SetInfo(entries.Count, label, icon, "", refId >= 8, true, "");
        entry.refId = refId;
        entries.Add(entry);
        return entry;
    }

    public UIResAmountEntry GetEntry() => UIRoot.NewChild<UIResAmountEntry>(transform, "res-entry");

    public void SetupVeinHighlightButton(UIResAmountEntry entry, int refId)
    {
        Button button = entry.GetComponent<Button>() ?? entry.gameObject.AddComponent<Button>();
        button.onClick.AddListener(() => highlightVeinType = refId);
    }

    public void SetResCount(int count) => resCount = count;

    /// <summary>Refreshes the values: wind and luminosity as percentages, veins as remaining amounts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDynamicProperties()
    {
        if (planet == null) return;
        foreach (UIResAmountEntry entry in entries)
        {
            if (entry == windEntry) entry.valueString = planet.windStrength.ToString("0%");
            else if (entry == lightEntry) entry.valueString = planet.luminosity.ToString("0%");
            else if (entry.refId > 0 && planet.runtimeVeinGroups != null)
            {
                long total = 0;
                foreach (VeinGroup group in planet.runtimeVeinGroups)
                    if ((int)group.type == entry.refId) total += group.amount;
                entry.valueString = total.ToString("N0");
            }
        }
    }
}

public partial class UITechTree : MonoBehaviour
{
    public Text techSpeedText;

    void Awake() => techSpeedText = UIRoot.NewChild<Text>(transform, "tech-speed");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDataValueText()
    {
        GameHistoryData history = GameMain.history;
        if (history == null) return;
        techSpeedText.text = history.techSpeed.ToString("0.##") + " H/s";
    }
}

public partial class UITechNode : MonoBehaviour
{
    public TechProto techProto;
    public Text costText;
    /// <summary>Whether the player's package holds one hash's worth of every matrix.</summary>
    public bool affordable;

    void Awake() => costText = UIRoot.NewChild<Text>(transform, "cost");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInfoDynamic()
    {
        Player player = GameMain.mainPlayer;
        if (techProto == null || player == null) return;
        int[] items = techProto.Items, points = techProto.ItemPoints;
        bool enough = true;
        for (int i = 0; i < items.Length; i++)
            if (player.package.GetItemCount(items[i]) < points[i]) enough = false;
        affordable = enough;
    }

    /// <summary>Lists the matrices and points per hash, "item ×points" per line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInfoComplete()
    {
        if (techProto == null) return;
        int[] items = techProto.Items, points = techProto.ItemPoints;
        var text = new StringBuilder();
        for (int i = 0; i < items.Length; i++) text.Append(items[i]).Append(" ×").Append(points[i]).Append('\n');
        costText.text = text.ToString();
    }
}

public partial class UITechTip : MonoBehaviour
{
    public TechProto techProto;
    public Text costText;

    void Awake() => costText = UIRoot.NewChild<Text>(transform, "cost");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInfoComplete()
    {
        if (techProto == null) return;
        int[] items = techProto.Items, points = techProto.ItemPoints;
        var text = new StringBuilder();
        for (int i = 0; i < items.Length; i++) text.Append(items[i]).Append(" ×").Append(points[i]).Append('\n');
        costText.text = text.ToString();
    }
}

public partial class UIZS_FleetPanel : MonoBehaviour
{
    public static List<UIZS_FleetEntry> gFleetEntries = new List<UIZS_FleetEntry>();
    public static List<UIZS_FleetEntry> sFleetEntries = new List<UIZS_FleetEntry>();
    public Mecha mecha => GameMain.mainPlayer?.mecha;
    public UIZS_FleetEntry groundFleetEntry, SpaceFleetEntry;

    /// <summary>One entry per native fleet slot of each combat module.</summary>
    public void _OnCreate()
    {
        groundFleetEntry = NewEntries(gFleetEntries);
        SpaceFleetEntry = NewEntries(sFleetEntries);
    }

    UIZS_FleetEntry NewEntries(List<UIZS_FleetEntry> entries)
    {
        entries.Clear();
        for (int i = 0; i < CombatModuleComponent.LaunchSlots; i++)
        {
            var entry = UIRoot.NewChild<UIZS_FleetEntry>(transform, "fleet " + i);
            entry._Create();
            entry.fleetIndex = i;
            entry.fleetPanel = this;
            entries.Add(entry);
        }
        return entries[0];
    }

    /// <summary>Shows one entry per fleet slot of each combat module, with that slot's fleet prototype.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCompletely()
    {
        if (mecha == null) return;
        Refresh(gFleetEntries, mecha.groundCombatModule);
        Refresh(sFleetEntries, mecha.spaceCombatModule);
    }

    static void Refresh(List<UIZS_FleetEntry> entries, CombatModuleComponent module)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            bool shown = module != null && i < module.fleetCount && i < module.moduleFleets.Length;
            entries[i].gameObject.SetActive(shown);
            if (shown) entries[i].fleetProtoId = module.moduleFleets[i].protoId;
        }
    }
}

public partial class UIZS_FleetEntry : MonoBehaviour
{
    public int fleetIndex;
    public int fleetProtoId;
    public UIZS_FleetPanel fleetPanel;
    public Text nameText;

    public void _Create() => nameText = UIRoot.NewChild<Text>(transform, "fleet-name");

    public void _Init(GameData data) => nameText.text = "Fleet " + (fleetIndex + 1) + " (" + fleetProtoId + ")";
}
