/*
 * Each Add starts its own coroutine, which makes a child label at a world point, lifts it by rise
 * over stay plus fade seconds, keeps full alpha for stay seconds, fades it over fade, then
 * destroys it.
 */
using System.Collections;
using UnityEngine;

// Texts that float up over a point of the world and fade: damage, blocks, rewards.
public class HitText : MonoBehaviour
{
    public float rise = 1f;
    public float fade = 0.8f;

    public void Add(string text, Color color, float stay, Vector3 worldPosition)
    {
        StartCoroutine(Float(text, color, stay, worldPosition));
    }

    IEnumerator Float(string text, Color color, float stay, Vector3 worldPosition)
    {
        GameObject go = new GameObject("hit text");
        go.transform.parent = transform;
        go.transform.position = worldPosition;
        UILabel label = go.AddComponent<UILabel>();
        label.text = text;
        label.color = color;
        float start = Time.time;
        while (Time.time - start < stay + fade)
        {
            float t = Time.time - start;
            // With rise 1, stay 1 and fade 0.8, at t = 0.9 the text is 1 × 0.9 / 1.8 = 0.5 up.
            go.transform.position = worldPosition + new Vector3(0, rise * t / (stay + fade), 0);
            // Same values at t = 1.4: alpha = 1 − 0.4 / 0.8 = 0.5.
            color.a = t < stay ? 1f : 1f - (t - stay) / fade;
            // Color is a struct, so the label sees the new alpha only once the color is assigned
            // back.
            label.color = color;
            yield return null;
        }
        Destroy(go);
    }

    // Texts whose rise was cut short go with it.
    void OnDisable()
    {
        foreach (UILabel label in GetComponentsInChildren<UILabel>(true))
        {
            Destroy(label.gameObject);
        }
    }
}
