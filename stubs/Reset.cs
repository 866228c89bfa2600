// Part of the stand-in host (not Unity): clears the stand-ins' static state between runs.
using UnityEngine.InputSystem;

namespace UnityEngine;

internal static class Stubs
{
    internal static void ResetStatics()
    {
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        LethalLib.Modules.Unlockables.registeredUnlockables.Clear();
        LethalConfig.LethalConfigManager.Items.Clear();
        WalkieTalkie.allWalkieTalkies.Clear();
        Unity.Netcode.NetworkManager.Singleton?.Shutdown();
        UnityEngine.InputSystem.InputSystem.actions = new InputActionAsset();
    }
}
