/*
 * Holds one trade offer: the person involved, the item and quantity given and received, their
 * values, a revision number and two snapshot strings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor;

internal sealed class BarterQuote
{
    internal long Revision;
    internal string Person = "";
    internal ItemDrop.ItemData Give;
    internal ItemDrop.ItemData Receive;
    internal int GiveQuantity;
    internal int ReceiveQuantity;
    internal int GiveValue;
    internal int ReceiveValue;
    internal string PlayerSnapshot = "";
    internal string PersonalSnapshot = "";
}
