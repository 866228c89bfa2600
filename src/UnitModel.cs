/*
 * Builds, at runtime and from Unity primitives, the networked prefab for each piece of
 * communication furniture. Create registers an empty network prefab and attaches ship parenting
 * and a CommsUnit. It then adds the cabinet, the microphone or speaker parts for the kind, an
 * interactable button, a signal light, a placeable bounds object and audio sources, handing the
 * button, light materials, indicator renderer and speaker audio to the CommsUnit. MakeMaterial
 * supplies every material and Part every visible mesh; once all children exist, the whole layout
 * is scaled by ModelScale in one pass.
 */
using System;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace ShipComms;

// All scene objects are generated so the mod contains its complete visibility, grab
// collider, placement system, and speaker geometry.
internal static class UnitModel
{
    /// <summary>
    /// Uniform factor applied at the end of Create to each direct child's position and, except for
    /// the bounds object, its scale, and also to the placement collider and yOffset; for example,
    /// the cabinet's local Y of 0.49 ends at 0.588.
    /// </summary>
    internal const float ModelScale = 1.2f;

    /// <summary>
    /// Picks the first of three shaders that loads, HDRP lit first. HDRP and the built-in shaders
    /// use different property names, so each color, smoothness and emission value is set only when
    /// the shader has that property. Glowing materials emit at twice the base color, so green
    /// (0.20, 0.95, 0.37) emits (0.40, 1.90, 0.74).
    /// </summary>
    private static Material MakeMaterial(string name, Color color, bool glow = false)
    {
        Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ??
            Shader.Find("Unlit/Color");
        if (shader == null)
            throw new InvalidOperationException("No supported shader was loaded for Ship Comms.");
        Material material = new Material(shader);
        material.name = name;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.25f);
        if (glow)
        {
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 2f);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", color * 2f);
        }
        return material;
    }

    /// <summary>
    /// Creates a primitive under parent with the given local position, scale and shared material.
    /// Its own collider is disabled at once and then destroyed, because Destroy takes effect only
    /// at the end of the frame; this leaves only the colliders added later in Create active.
    /// </summary>
    private static GameObject Part(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(primitive);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.GetComponent<Renderer>().sharedMaterial = material;
        Collider collider = part.GetComponent<Collider>();
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
        return part;
    }

    /// <summary>
    /// Throws for any kind other than Intercom or Receiver, so kinds without furniture never get a
    /// prefab.
    /// </summary>
    internal static GameObject Create(UnitKind kind)
    {
        if (kind != UnitKind.Intercom && kind != UnitKind.Receiver)
            throw new ArgumentOutOfRangeException("kind", "Only communication devices have furniture models.");
        GameObject root = NetworkPrefabs.CreateNetworkPrefab("ShipComms_" + kind.ToString());
        root.layer = 26;
        AutoParentToShip parenter = root.AddComponent<AutoParentToShip>();
        parenter.overrideOffset = true;
        // The two kinds get different X offsets, -1.6 for the intercom and -0.8 for the receiver,
        // so their default positions on the ship differ.
        parenter.positionOffset = new Vector3(kind == UnitKind.Intercom ? -1.6f : -0.8f, 0.1f, -5.6f);
        parenter.rotationOffset = Vector3.zero;

        CommsUnit comm = root.AddComponent<CommsUnit>();
        comm.Kind = kind;

        Material steel = MakeMaterial("Comms painted steel", new Color(0.24f, 0.32f, 0.32f));
        Material panel = MakeMaterial("Comms faceplate", new Color(0.65f, 0.66f, 0.59f));
        Material grille = MakeMaterial("Comms grille", new Color(0.035f, 0.042f, 0.045f));
        Material brass = MakeMaterial("Comms microphone stem", new Color(0.36f, 0.40f, 0.41f));
        Material red = MakeMaterial("Comms push button", new Color(0.80f, 0.17f, 0.09f));
        // The three signal materials are handed to the CommsUnit so the indicator can be switched
        // between them; only the on and starting materials glow.
        comm.LightOn = MakeMaterial("Comms signal on", new Color(0.20f, 0.95f, 0.37f), true);
        comm.LightStarting = MakeMaterial("Comms signal starting", new Color(1f, 0.76f, 0.08f), true);
        comm.LightOff = MakeMaterial("Comms signal off", new Color(0.12f, 0.17f, 0.12f));

        Part(root.transform, "Foot", PrimitiveType.Cube, new Vector3(0f, 0.04f, 0f), new Vector3(0.66f, 0.08f, 0.5f), grille);
        GameObject mesh = Part(root.transform, "Cabinet", PrimitiveType.Cube, new Vector3(0f, 0.49f, 0f), new Vector3(0.59f, 0.9f, 0.42f), steel);
        Part(root.transform, "Control panel", PrimitiveType.Cube, new Vector3(0f, 0.96f, 0f), new Vector3(0.62f, 0.07f, 0.46f), panel);
        for (int i = 0; i < 6; i++)
            Part(root.transform, "Vent " + i, PrimitiveType.Cube, new Vector3(0f, 0.22f + i * 0.055f, -0.216f), new Vector3(0.39f, 0.014f, 0.012f), grille);

        if (kind == UnitKind.Intercom)
        {
            Part(root.transform, "Microphone base", PrimitiveType.Cylinder, new Vector3(-0.14f, 1.015f, 0.075f), new Vector3(0.14f, 0.02f, 0.14f), grille);
            Part(root.transform, "Microphone stem", PrimitiveType.Cylinder, new Vector3(-0.14f, 1.18f, 0.075f), new Vector3(0.025f, 0.15f, 0.025f), brass);
            // An empty transform tilted -20 degrees about X carries the microphone sphere and its
            // grille bars, so they tilt together and are scaled through the head alone in the
            // final pass.
            Transform head = new GameObject("Microphone head").transform;
            head.SetParent(root.transform, false);
            head.localPosition = new Vector3(-0.14f, 1.39f, 0.045f);
            head.localRotation = Quaternion.Euler(-20f, 0f, 0f);
            Part(head, "Microphone", PrimitiveType.Sphere, Vector3.zero, new Vector3(0.105f, 0.115f, 0.105f), grille);
            for (int i = 0; i < 5; i++)
                Part(head, "Microphone grille " + i, PrimitiveType.Cube, new Vector3(0f, -0.05f + i * 0.025f, -0.052f), new Vector3(0.09f, 0.008f, 0.012f), brass);
        }
        else if (kind == UnitKind.Receiver)
        {
            Part(root.transform, "Speaker cabinet", PrimitiveType.Cube, new Vector3(-0.13f, 1.16f, 0.09f), new Vector3(0.28f, 0.32f, 0.18f), grille);
            for (int i = 0; i < 8; i++)
                Part(root.transform, "Speaker grille " + i, PrimitiveType.Cube, new Vector3(-0.13f, 1.035f + i * 0.035f, -0.006f), new Vector3(0.25f, 0.013f, 0.015f), brass);
            Part(root.transform, "Antenna", PrimitiveType.Cylinder, new Vector3(-0.24f, 1.43f, 0.15f), new Vector3(0.012f, 0.14f, 0.012f), brass);
        }

        Part(root.transform, "Button bezel", PrimitiveType.Cylinder, new Vector3(0.17f, 1.012f, -0.085f), new Vector3(0.17f, 0.02f, 0.17f), grille);
        GameObject button = Part(root.transform, "Button", PrimitiveType.Cylinder, new Vector3(0.17f, 1.04f, -0.085f), new Vector3(0.13f, 0.019f, 0.13f), red);
        // The button is the only visible part that keeps a collider. Its box is sized in the
        // button's local units, so after the 0.13 by 0.019 scale and ModelScale the grab area is
        // about 0.195 wide and 0.068 tall in the root's space.
        button.layer = 9;
        button.tag = "InteractTrigger";
        BoxCollider grabArea = button.AddComponent<BoxCollider>();
        grabArea.size = new Vector3(1.25f, 3f, 1.25f);
        InteractTrigger trigger = button.AddComponent<InteractTrigger>();
        trigger.disableTriggerMesh = false;
        trigger.interactCooldown = false;
        trigger.holdInteraction = false;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = false;
        // Each event slot gets its own new instance, so none is null when the trigger invokes it
        // or a listener is added.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        comm.Trigger = trigger;
        comm.Button = button.transform;

        // The indicator starts with the off material.
        comm.Indicator = Part(root.transform, "Signal light", PrimitiveType.Sphere,
            new Vector3(0.17f, 1.009f, 0.1f), new Vector3(0.045f, 0.018f, 0.045f), comm.LightOff).GetComponent<Renderer>();

        // The bounds object carries the placement collider, the PlaceableShipObject and one audio
        // source. Its localScale stays at 1 in the final pass, so its collider size is scaled
        // directly instead.
        GameObject bounds = new GameObject("Furniture bounds");
        bounds.transform.SetParent(root.transform, false);
        bounds.transform.localPosition = new Vector3(0f, 0.48f, 0f);
        bounds.layer = 26;
        bounds.tag = "PlaceableObject";
        BoxCollider placeable = bounds.AddComponent<BoxCollider>();
        placeable.size = new Vector3(0.66f, 0.96f, 0.5f);
        PlaceableShipObject placement = bounds.AddComponent<PlaceableShipObject>();
        placement.parentObject = parenter;
        placement.mainMesh = mesh.GetComponent<MeshFilter>();
        placement.mainTransform = root.transform;
        placement.placeObjectCollider = placeable;
        // Matches the bounds object's scaled height: 0.48 × 1.2 = 0.576, the same value the final
        // loop gives its local Y.
        placement.yOffset = 0.48f * ModelScale;
        placement.AllowPlacementOnCounters = true;
        placement.AllowPlacementOnWalls = false;

        AudioSource worldVoice = bounds.AddComponent<AudioSource>();
        worldVoice.playOnAwake = false;
        worldVoice.spatialBlend = 1f;
        worldVoice.maxDistance = 12f;

        GameObject speaker = new GameObject("Comms speaker");
        speaker.transform.SetParent(root.transform, false);
        // The receiver's speaker sits at the front of its speaker cabinet; the intercom's sits one
        // unit up, which becomes 1.2 after scaling.
        speaker.transform.localPosition = kind == UnitKind.Receiver
            ? new Vector3(-0.13f, 1.16f, -0.015f) : Vector3.up;
        AudioSource audio = speaker.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.minDistance = 2f;
        audio.maxDistance = 16f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        comm.SpeakerAudio = audio;
        root.AddComponent<TransmissionStatic>();
        if (kind == UnitKind.Receiver)
            root.AddComponent<RadioEnvironmentRelay>();
        else if (kind == UnitKind.Intercom)
            root.AddComponent<IntercomEnvironmentRelay>();

        // Iterates direct children only, so nested parts such as the microphone grille scale
        // through their parent. The bounds box grows from 0.66 × 0.96 × 0.5 to 0.792 × 1.152 ×
        // 0.6.
        foreach (Transform child in root.transform)
        {
            child.localPosition *= ModelScale;
            if (child != bounds.transform) child.localScale *= ModelScale;
        }
        placeable.size *= ModelScale;

        return root;
    }
}
