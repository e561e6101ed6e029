// Stand-in for Valheim's inventory window and crafting panel. It builds its own widgets in Awake and runs
// the panel's flow under the game's method names, so the plug-in's patches hook real methods. Nothing draws.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;

    public void SetActive(bool active) { m_active = active; }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class InventoryGui : MonoBehaviour
{
    // One entry of the crafting list.
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_recipeListRoot;
    public TMP_Text m_armor;
    public TMP_Text m_containerWeight;
    public TMP_Text m_recipeName;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public UIGroupHandler[] m_uiGroups;
    public Transform[] m_recipeRequirementList;
    public float m_craftDuration = 2f;

    private bool m_visible;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    internal RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private float m_craftTimer = -1f;

    private void Awake()
    {
        instance = this;
        RectTransform root = (RectTransform)transform;
        m_player = Panel(root, "Player", -300f, 0f, 560f, 340f);
        m_armor = Label(Panel(m_player, "Armor", -340f, -40f, 100f, 120f), "ac_text", "0");
        m_container = Panel(root, "Container", -300f, 380f, 560f, 300f);
        m_containerWeight = Label(Panel(m_container, "Weight", 300f, -110f, 60f, 60f), "Weight", "0");
        m_takeAllButton = MakeButton(m_container, "TakeAll", "Take all", 200f, -170f, OnTakeAll);
        // Stack all gets no action in this stub, unlike the game, where it stacks matching items
        // into the open container.
        m_stackAllButton = MakeButton(m_container, "StackAll", "Stack all", 80f, -170f, null);
        m_container.gameObject.SetActive(false);
        RectTransform crafting = Panel(root, "Crafting", 400f, 0f, 600f, 500f);
        m_tabCraft = MakeButton(crafting, "TabCraft", "CRAFT", -240f, 230f, OnTabCraftPressed);
        m_tabUpgrade = MakeButton(crafting, "TabUpgrade", "UPGRADE", -120f, 230f, OnTabUpgradePressed);
        m_tabCraft.interactable = false;
        m_recipeListRoot = Panel(crafting, "RecipeList", -150f, 0f, 280f, 400f);
        m_recipeName = Label(crafting, "RecipeName", "");
        m_craftButton = MakeButton(crafting, "CraftButton", "Craft", 150f, -200f, OnCraftPressed);
        m_recipeRequirementList = new Transform[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            RectTransform square = Panel(crafting, "res" + i, 60f + i * 70f, -100f, 64f, 64f);
            Label(square, "res_name", "");
            Label(square, "res_amount", "");
            square.gameObject.AddComponent<UITooltip>();
            m_recipeRequirementList[i] = square;
        }
        m_uiGroups = new UIGroupHandler[4];
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i] = Panel(root, "Group" + i, 0f, 0f, 0f, 0f).gameObject.AddComponent<UIGroupHandler>();
    }

    private static RectTransform Panel(Transform parent, string name, float x, float y, float w, float h)
    {
        RectTransform rt = (RectTransform)new GameObject(name).transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    private static TMP_Text Label(Transform parent, string name, string text)
    {
        TMP_Text label = Panel(parent, name, 0f, 0f, 100f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button MakeButton(Transform parent, string name, string text, float x, float y, UnityAction onClick)
    {
        GameObject go = Panel(parent, name, x, y, 110f, 32f).gameObject;
        Button b = go.AddComponent<Button>();
        go.AddComponent<UITooltip>();
        Label(go.transform, "Text", text);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    /// <summary>
    /// activeGroup is unused in this stub, while the game uses it to pick which UI group starts
    /// active.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_craftTimer = -1f;
    }

    private void SetActiveGroup(UIGroupHandler group, bool toggleSelected)
    {
        foreach (UIGroupHandler g in m_uiGroups) g.SetActive(g == group);
    }

    private bool InCraftTab() { return !m_tabCraft.interactable; }
    private bool InUpgradeTab() { return !m_tabUpgrade.interactable; }

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    // The recipes of the station the player stands at, or those needing none.
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        m_tabUpgrade.gameObject.SetActive(station != null);
        // Every enabled recipe for the station is listed here, while the game's list also leaves
        // out recipes the player has not learned.
        List<Recipe> recipes = ObjectDB.instance.m_recipes.FindAll(r => r.m_enabled && r.m_item != null &&
            (r.m_craftingStation == null || (station != null && r.m_craftingStation.m_name == station.m_name)));
        UpdateRecipeList(recipes);
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player player = Player.m_localPlayer;
        foreach (RecipeDataPair e in m_availableRecipes) Destroy(e.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (Recipe r in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, r, null, player.HaveRequirements(r, 1));
                continue;
            }
            if (!InUpgradeTab()) continue;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, r, item, player.HaveRequirements(r, item.m_quality + 1));
        }
        // The selection stays on its entry while it is listed, else moves to the first.
        RecipeDataPair old = m_selectedRecipe;
        int index = m_availableRecipes.FindIndex(e => e.Recipe == old.Recipe && e.ItemData == old.ItemData);
        SetRecipe(index < 0 ? 0 : index, false);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        GameObject element = Panel(m_recipeListRoot, "RecipeElement", 0f, -30f * m_availableRecipes.Count, 260f, 28f).gameObject;
        Label(element.transform, "name", item != null && item.m_stack > 1 ? name + " x" + item.m_stack : name);
        element.AddComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject element)
    {
        SetRecipe(m_availableRecipes.FindIndex(e => e.InterfaceElement == element), false);
    }

    private void SetRecipe(int index, bool center)
    {
        // center is ignored here, while in the game it scrolls the recipe list to the selected
        // entry.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default(RecipeDataPair);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_visible && player != null) UpdateRecipe(player, Time.deltaTime);
    }

    // The selected entry's panel, and the craft bar running to DoCrafting.
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_recipeName.text = recipe == null ? "" : Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        m_craftButton.interactable = recipe != null && m_selectedRecipe.CanCraft;
        SetupRequirementList(m_selectedRecipe.ItemData == null ? 1 : m_selectedRecipe.ItemData.m_quality + 1, player);
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        DoCrafting(player);
    }

    private void SetupRequirementList(int quality, Player player)
    {
        Piece.Requirement[] reqs = m_selectedRecipe.Recipe == null ? new Piece.Requirement[0] : m_selectedRecipe.Recipe.m_resources;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform square = m_recipeRequirementList[i];
            square.gameObject.SetActive(i < reqs.Length);
            if (i < reqs.Length) SetupRequirement(square, reqs[i], player, true, quality);
        }
    }

    private static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        string name = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = name;
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = req.GetAmount(quality).ToString();
        elementRoot.GetComponent<UITooltip>().m_text = name;
        return true;
    }

    private void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = false;
        m_craftTimer = 0f;
    }

    private void DoCrafting(Player player)
    {
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, quality)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0,
            player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1));
        UpdateCraftingPanel();
    }

    // Moves the open container's items into the player's inventory, one item at a time.
    private void OnTakeAll()
    {
        if (m_currentContainer == null) return;
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            if (Player.m_localPlayer.GetInventory().AddItem(item)) from.RemoveItem(item);
    }
}
