// Stand-in for the GameAnalytics service's Unity SDK: a plain stand-in that sends nothing and writes
// each design event to the log.
using UnityEngine;

public static class GA
{
    public static readonly GA_API API = new GA_API();
}

public class GA_API
{
    public readonly GA_Design Design = new GA_Design();
}

public class GA_Design
{
    public void NewEvent(string eventName)
    {
        Debug.Log("GA event: " + eventName);
    }

    public void NewEvent(string eventName, float eventValue)
    {
        Debug.Log("GA event: " + eventName + " = " + eventValue);
    }
}
