using UnityEngine;

// Marks the point of a model that hit texts and life bars aim at.
public class Pivot : MonoBehaviour
{
}
