/*
 * Flies pickup sprites through the most recently woken instance. Each Set call starts its own Fly
 * coroutine, which creates a child sprite and moves it from from to to over seconds. It then
 * destroys the sprite and activates target if one was given. Clear stops every flight and destroys
 * the sprites, so no pending target gets activated.
 */
using System.Collections;
using UnityEngine;

// A picked-up thing (key, coins, potion) flies as a sprite from the world to its place on the screen;
// on arrival it shows the target, the icon it becomes.
public class ObjectPickup : MonoBehaviour
{
    static ObjectPickup instance;

    public float seconds = 0.6f;

    void Awake()
    {
        instance = this;
    }

    public static void Clear()
    {
        if (instance == null)
        {
            return;
        }
        instance.StopAllCoroutines();
        foreach (UISprite sprite in instance.GetComponentsInChildren<UISprite>(true))
        {
            Destroy(sprite.gameObject);
        }
    }

    public static void Set(UIAtlas atlas, string sprite, Vector3 from, Vector3 to)
    {
        Set(atlas, sprite, from, to, null);
    }

    public static void Set(UIAtlas atlas, string sprite, Vector3 from, Vector3 to, GameObject target)
    {
        if (instance != null)
        {
            instance.StartCoroutine(instance.Fly(atlas, sprite, from, to, target));
        }
    }

    IEnumerator Fly(UIAtlas atlas, string spriteName, Vector3 from, Vector3 to, GameObject target)
    {
        GameObject go = new GameObject("pickup " + spriteName);
        go.transform.parent = transform;
        UISprite sprite = go.AddComponent<UISprite>();
        sprite.atlas = atlas;
        sprite.spriteName = spriteName;
        float start = Time.time;
        while (Time.time - start < seconds)
        {
            // The fraction stays below 1 inside the loop: with seconds 0.6, the sprite is halfway
            // at 0.3 s and is destroyed just short of to.
            go.transform.position = Vector3.Lerp(from, to, (Time.time - start) / seconds);
            yield return null;
        }
        Destroy(go);
        if (target != null)
        {
            NGUITools.SetActive(target, true);
        }
    }
}
