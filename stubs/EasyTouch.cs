// Stand-in for EasyTouch (a touch-gesture library for Unity): the gesture events the game subscribes
// to, and the entries through which the host hands in a tap, a one-finger swipe and a two-finger pinch.
using System;
using UnityEngine;

public class Gesture
{
    public Vector2 position;
    public float deltaTime;
    public float deltaPinch;

    // The touch's point in the world, through the main camera.
    public Vector3 GetTouchToWordlPoint(float z)
    {
        return Camera.main.ScreenToWorldPoint(new Vector3(position.x, position.y, z));
    }
}

public static class EasyTouch
{
    public delegate void TouchHandler(Gesture gesture);

    public static event TouchHandler On_SimpleTap;
    public static event TouchHandler On_SwipeStart;
    public static event TouchHandler On_Swipe;
    public static event TouchHandler On_SwipeEnd;
    public static event TouchHandler On_TouchStart2Fingers;
    public static event TouchHandler On_PinchIn;
    public static event TouchHandler On_PinchOut;
    public static event TouchHandler On_PinchEnd;
    public static event TouchHandler On_Cancel2Fingers;

    static int touchCount;
    static bool pinchEnabled = true;
    static float lastTime;
    static Vector2 lastPosition;

    public static int GetTouchCount() { return touchCount; }
    // No twist gesture is handed in.
    public static void SetEnableTwist(bool enable) { }
    public static void SetEnablePinch(bool enable) { pinchEnabled = enable; }

    static void Raise(TouchHandler handler, Vector2 position, float deltaPinch = 0)
    {
        Gesture gesture = new Gesture { position = position, deltaTime = Time.time - lastTime, deltaPinch = deltaPinch };
        lastTime = Time.time;
        lastPosition = position;
        if (handler == null) return;
        try
        {
            handler(gesture);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    public static void Tap(Vector2 position)
    {
        touchCount = 1;
        Raise(On_SimpleTap, position);
        touchCount = 0;
    }

    public static void SwipeStart(Vector2 position)
    {
        touchCount = 1;
        Raise(On_SwipeStart, position);
    }

    public static void SwipeMove(Vector2 position)
    {
        Raise(On_Swipe, position);
    }

    public static void SwipeEnd()
    {
        Raise(On_SwipeEnd, lastPosition);
        touchCount = 0;
    }

    public static void PinchStart(Vector2 center)
    {
        touchCount = 2;
        Raise(On_TouchStart2Fingers, center);
    }

    // Fingers moving apart by delta pixels (together when negative).
    public static void Pinch(float delta)
    {
        if (pinchEnabled) Raise(delta < 0 ? On_PinchIn : On_PinchOut, lastPosition, Math.Abs(delta));
    }

    public static void PinchEnd()
    {
        Raise(On_PinchEnd, lastPosition);
        touchCount = 0;
    }
}
