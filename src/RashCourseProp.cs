using UnityEngine;
/// <summary>
/// EditorScale defaults to 1, matching Placement.editorScale.
/// </summary>
public sealed class RashCourseProp : MonoBehaviour { public int Model; public int NativeDistance; public float Distance, Lane, YawOffset; public float EditorScale = 1f; }
