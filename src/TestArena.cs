using System.Collections.Generic;
using UnityEngine;

namespace cylafen
{
    // Test arena, toggled with F4. A floor and vents (straight tunnels of cubes) at a fixed place
    // away from the map, for trying the crawl boost in tight spaces.
    internal class TestArena : MonoBehaviour
    {
        internal static TestArena Instance;

        // Far above any map, so nothing else is near.
        private static readonly Vector3 Origin = new Vector3(0f, 500f, 0f);
        private const int VentCount = 3;
        private const float VentLength = 6f, Wall = 0.1f;

        private readonly List<GameObject> pieces = new List<GameObject>();
        private Vector3 returnPosition;

        internal bool InArena { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is connected.
            if (kb != null && kb.f4Key.wasPressedThisFrame) Toggle();
        }

        // Enters the arena, or leaves it back to where the player was. Does nothing without a player.
        internal void Toggle()
        {
            var player = Plugin.GetPlayer();
            if (player == null) return;
            if (!InArena)
            {
                if (pieces.Count == 0) Build(player);
                returnPosition = player.transform.position;
                // The head goes half a metre into the first vent, halfway up.
                Vector3 mouth = Origin + new Vector3(0f, Plugin.VentHeight.Value * 0.5f, 0.5f);
                CrawlPatch.Displace(player, mouth - player.headCollider.transform.position);
            }
            else
            {
                CrawlPatch.Displace(player, returnPosition - player.transform.position);
            }
            InArena = !InArena;
        }

        // Builds the pieces again at the current VentWidth and VentHeight.
        internal void Rebuild()
        {
            OnDestroy();
            Build(Plugin.GetPlayer());
        }

        private void Build(GorillaLocomotion.Player player)
        {
            // The lowest layer that the player's locomotion collides with, so the crawl boost's
            // sweep stops at the walls. Without a player, the Default layer.
            int mask = player != null ? player.locomotionEnabledLayers.value : 1;
            int layer = 0;
            while (layer < 31 && (mask & (1 << layer)) == 0) layer++;

            float w = Plugin.VentWidth.Value, h = Plugin.VentHeight.Value;
            Piece(layer, Origin + new Vector3(5f, -Wall * 0.5f, VentLength * 0.5f), new Vector3(20f, Wall, 20f));
            for (int i = 0; i < VentCount; i++)
            {
                // Side by side along x, each running along z; two side walls and a ceiling.
                Vector3 c = Origin + new Vector3(i * (w + 3f), h * 0.5f, VentLength * 0.5f);
                Piece(layer, c + new Vector3(-(w + Wall) * 0.5f, 0f, 0f), new Vector3(Wall, h, VentLength));
                Piece(layer, c + new Vector3((w + Wall) * 0.5f, 0f, 0f), new Vector3(Wall, h, VentLength));
                Piece(layer, c + new Vector3(0f, (h + Wall) * 0.5f, 0f), new Vector3(w + 2f * Wall, Wall, VentLength));
            }
            Plugin.Logger.LogInfo($"Built test arena at {Origin}: {VentCount} vents {w:F2} m wide, {h:F2} m high, on layer {layer}");
        }

        // Placeholder look: a plain cube, no material.
        private void Piece(int layer, Vector3 position, Vector3 scale)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "cylafen_arena";
            go.layer = layer;
            go.transform.position = position;
            go.transform.localScale = scale;
            pieces.Add(go);
        }

        private void OnDestroy()
        {
            foreach (var piece in pieces) Object.Destroy(piece);
            pieces.Clear();
        }
    }
}
