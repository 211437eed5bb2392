/*
 * Unity component that tags its game object with a string target identifier.
 */
using UnityEngine;

public sealed class BDAEntityHitbox : MonoBehaviour
{
    public string targetId;
}
