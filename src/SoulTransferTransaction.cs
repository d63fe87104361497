/*
 * Runs ordered callbacks: apply, then save, then finish. It reports the prepared, applied and
 * saved checkpoints when a checkpoint callback is given. Anything thrown before save returns
 * triggers rollback, and once saved, later failures rethrow without rollback.
 */
using System;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal static class SoulTransferTransaction
    {
        internal static void Run(Action apply, Action rollback, Action save, Action finish, Action<string> checkpoint = null)
        {
            bool durable = false;
            try
            {
                if (checkpoint != null) checkpoint("prepared");
                apply();
                if (checkpoint != null) checkpoint("applied");
                save();
                durable = true;
                if (checkpoint != null) checkpoint("saved");
                finish();
            }
            catch
            {
                // Rollback also runs when the prepared checkpoint or apply itself throws, so it
                // must cope with nothing or only part having been applied.
                if (!durable) rollback();
                throw;
            }
        }
    }
}
