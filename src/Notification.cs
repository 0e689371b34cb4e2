/*
 * Static ShowText logs each text and, once an instance has woken, shows it on that instance's
 * label. A newer text stops the pending hide and restarts it, so the label stays up a full seconds
 * after the latest text.
 */
using System.Collections;
using UnityEngine;

// A notice shown for a few seconds.
public class Notification : MonoBehaviour
{
    static Notification instance;

    public UILabel label;
    public float seconds = 3f;

    void Awake()
    {
        instance = this;
    }

    public static void ShowText(string text)
    {
        Debug.Log("Notification: " + text);
        if (instance != null)
        {
            instance.Show(text);
        }
    }

    void Show(string text)
    {
        StopAllCoroutines();
        label.text = text;
        NGUITools.SetActive(label.gameObject, true);
        StartCoroutine(Hide());
    }

    IEnumerator Hide()
    {
        yield return new WaitForSeconds(seconds);
        NGUITools.SetActive(label.gameObject, false);
    }
}
