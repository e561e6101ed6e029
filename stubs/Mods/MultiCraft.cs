// Stand-in for the multi-craft plug-in (GUID maximods.valheim.multicraft): an amount counter with + and -
// buttons beside the craft button (holding one repeats), which multiplies the requirement amounts shown for
// the selected recipe.
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MultiCraft
{
    [BepInPlugin("maximods.valheim.multicraft", "MultiCraft", "1.0.0")]
    public class MultiCraftPlugin : BaseUnityPlugin
    {
        public int craftAmount = 1;
        public Button plusButton;
        public Button minusButton;
        // The one-craft amounts of the recipe whose requirements the counter multiplies.
        public readonly List<int> requirements = new List<int>();
        private Recipe requirementsFor;
        private int repeatStep;
        private float repeatTimer;

        private void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            if (plusButton == null)
            {
                plusButton = AddButton(gui, "+", 1, 120f);
                minusButton = AddButton(gui, "-", -1, 80f);
            }
            if (repeatStep != 0 && !Input.GetMouseButton(0)) StopRepeat();
            if (repeatStep != 0 && (repeatTimer += Time.deltaTime) >= 0.25f)
            {
                repeatTimer = 0f;
                Step(repeatStep);
            }
        }

        // After the game has written the squares for one craft, they show the amounts for the counter's crafts.
        private void LateUpdate()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || plusButton == null || !plusButton.interactable) return;
            Recipe recipe = gui.m_selectedRecipe.Recipe;
            if (recipe != requirementsFor)
            {
                requirements.Clear();
                requirementsFor = recipe;
            }
            if (requirements.Count == 0 && recipe != null)
                foreach (Piece.Requirement req in recipe.m_resources) requirements.Add(req.m_amount);
            for (int i = 0; i < requirements.Count && i < gui.m_recipeRequirementList.Length; i++)
                gui.m_recipeRequirementList[i].Find("res_amount").GetComponent<TMP_Text>().text = (requirements[i] * craftAmount).ToString();
        }

        public void StopRepeat()
        {
            repeatStep = 0;
            repeatTimer = 0f;
        }

        private void Step(int step)
        {
            craftAmount = Mathf.Clamp(craftAmount + step, 1, 99);
        }

        private Button AddButton(InventoryGui gui, string label, int step, float x)
        {
            RectTransform craft = (RectTransform)gui.m_craftButton.transform;
            GameObject go = new GameObject("MultiCraft" + label);
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(craft.parent, false);
            rt.anchoredPosition = craft.anchoredPosition + new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(32f, 32f);
            Button button = go.AddComponent<Button>();
            button.onClick.AddListener(() => Step(step));
            go.AddComponent<Repeat>().Begin = () =>
            {
                repeatStep = step;
                repeatTimer = 0f;
            };
            return button;
        }

        // A press on a button starts its repeat, which runs while the button is held.
        private class Repeat : MonoBehaviour, IPointerDownHandler
        {
            public System.Action Begin;

            public void OnPointerDown(PointerEventData eventData)
            {
                if (GetComponent<Button>().interactable) Begin();
            }
        }
    }
}
