/*
 * Component that holds a string key on a GameObject, empty by default.
 */
using UnityEngine;

namespace ZalvaTor
{
    internal sealed class NoticeFocusIdentity : MonoBehaviour
    {
        internal string Key = "";
    }
}
