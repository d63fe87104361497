using UnityEngine;

namespace ZalvaTor
{
    public sealed partial class FamilyPanel : MonoBehaviour
    {
    }
}
