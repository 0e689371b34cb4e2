using UnityEngine;

// One of the two cards of the item shop: shows a bought item, or hides for none.
public class Card : MonoBehaviour
{
    public UILabel label;

    // first: whether this is the pack's first card; both show the same way.
    public void Show(InvGameItem item, bool first)
    {
        NGUITools.SetActive(gameObject, item != null);
        if (item != null)
        {
            label.text = item.GetDescription();
        }
    }
}
