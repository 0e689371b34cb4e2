// Stand-in for iTween (a tweening library for Unity): FadeTo fades an object's sprites and widgets.
using UnityEngine;

public class iTween : MonoBehaviour
{
    /// <summary>
    /// Every fade starts from alpha 1 in this stub, unlike iTween, whose FadeTo starts from the
    /// object's current alpha.
    /// </summary>
    float from = 1f;
    float to;
    float seconds;
    float start;

    public static void FadeTo(GameObject target, float alpha, float time)
    {
        iTween tween = target.AddComponent<iTween>();
        tween.to = alpha;
        tween.seconds = time;
        tween.start = Time.time;
    }

    void Update()
    {
        float k = seconds <= 0 ? 1f : (Time.time - start) / seconds;
        // Alpha changes linearly with time here, unlike iTween, which eases by default
        // (easeOutExpo).
        float alpha = Mathf.Lerp(from, to, k);
        foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
        {
            r.color = new Color(r.color.r, r.color.g, r.color.b, alpha);
        }
        foreach (UIWidget w in GetComponentsInChildren<UIWidget>(true))
        {
            w.color = new Color(w.color.r, w.color.g, w.color.b, alpha);
        }
        if (k >= 1f)
        {
            Destroy(this);
        }
    }
}
