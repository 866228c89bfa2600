using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ShipComms;

// Dawn's unlockable save only keeps items flagged as in storage. When Dawn is
// loaded, its save method is patched so the auxiliary power unlock is saved too.
[HarmonyPatch]
internal static class DawnSaveCompatibility
{
    /// <summary>
    /// Looks the handler up by name across loaded assemblies. It yields no target when the type or
    /// method isn't found.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        Type handler = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Dawn.Internal.UnlockableSaveDataHandler"))
            .FirstOrDefault(candidate => candidate != null);
        if (handler == null)
        {
            yield break;
        }

        MethodInfo save = AccessTools.Method(handler, "SaveAllUnlockables");
        if (save != null)
        {
            yield return save;
        }
    }

    /// <summary>
    /// Harmony refuses a patch class with no target, so without DawnLib the class is skipped.
    /// </summary>
    private static bool Prepare() => TargetMethods().Any();

    /// <summary>
    /// Swaps the first inStorage field load that feeds a conditional branch for a call to
    /// StoredOrPassivePower. The item reference already on the stack becomes the argument and a
    /// bool is left as before, so the branch is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        FieldInfo inStorage = AccessTools.Field(typeof(UnlockableItem), nameof(UnlockableItem.inStorage));
        for (int i = 0; i + 1 < code.Count; i++)
        {
            if (code[i].LoadsField(inStorage) && code[i + 1].opcode.FlowControl == FlowControl.Cond_Branch)
            {
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.Method(typeof(DawnSaveCompatibility), nameof(StoredOrPassivePower));
                // Only the first match is replaced.
                return code;
            }
        }

        // No match leaves Dawn's code untouched.
        Plugin.Log.LogWarning("DawnLib's unlockable save layout changed; auxiliary power save compatibility could not be applied.");
        return code;
    }

    // Stored items, plus the auxiliary power unlock when it has no spawned prefab.
    private static bool StoredOrPassivePower(UnlockableItem item)
    {
        bool passivePower = ReferenceEquals(item, AuxiliaryPowerUpgrade.Item)
            && !item.spawnPrefab && item.prefabObject == null;
        return item.inStorage || passivePower;
    }
}
