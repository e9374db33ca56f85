using UnityEngine;

/// <summary>
/// Placement of one scenery item. Model is the id passed to RashCourse.FindModel.
/// </summary>
public sealed class RashSceneryDetail : MonoBehaviour
{
    public int Model;
    public float Distance, Lane;
}
