// Stand-in for the Vungle ad service's Unity plug-in: a plain stand-in that shows no ad. init caches
// a "video" a frame later; playing it lasts AdSeconds of game time and raises onAdEndEvent.
using System;
using System.Collections;
using UnityEngine;

public static class VungleAndroid
{
    public static void init(string appId)
    {
        VungleAndroidManager.Begin();
    }

    public static void onPause()
    {
        Debug.Log("Vungle: paused");
    }

    public static void onResume()
    {
        Debug.Log("Vungle: resumed");
    }

    public static bool isVideoAvailable()
    {
        return VungleAndroidManager.cached;
    }

    public static void playModalAd()
    {
        VungleAndroidManager.Play();
    }
}

public class VungleAndroidManager : MonoBehaviour
{
    public const float AdSeconds = 2f;

    public static event Action onCachedAdAvailableEvent;
    public static event Action onAdEndEvent;

    static VungleAndroidManager instance;
    internal static bool cached;

    internal static void Begin()
    {
        if (instance == null)
        {
            instance = new GameObject("VungleAndroidManager").AddComponent<VungleAndroidManager>();
            instance.StartCoroutine(instance.Cache());
        }
    }

    internal static void Play()
    {
        if (instance != null && cached)
        {
            cached = false;
            instance.StartCoroutine(instance.Show());
        }
    }

    IEnumerator Cache()
    {
        yield return null;
        cached = true;
        if (onCachedAdAvailableEvent != null) onCachedAdAvailableEvent();
    }

    IEnumerator Show()
    {
        Debug.Log("Vungle: playing a video ad");
        yield return new WaitForSeconds(AdSeconds);
        if (onAdEndEvent != null) onAdEndEvent();
        yield return StartCoroutine(Cache());
    }

    // The plug-in goes with the scene, its listeners with it.
    void OnDestroy()
    {
        instance = null;
        cached = false;
        onCachedAdAvailableEvent = null;
        onAdEndEvent = null;
    }
}
