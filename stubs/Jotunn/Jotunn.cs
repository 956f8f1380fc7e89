// Plain stand-in of the Jötunn library's managers and entities, written from the mod's calls; not
// Jötunn's code. PrefabManager holds the game's prefabs and raises OnVanillaPrefabsAvailable when
// the host says they are loaded; clones are inactive in the hierarchy and registered by name;
// PieceManager puts pieces into named piece tables; RenderManager returns a blank sprite;
// localization reaches the game's Localization.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        /// <summary>
        /// The GUID here is a short fixed string, while Jötunn's Main.ModGuid is
        /// "com.jotunn.jotunn", so anything matched against this value will not match the real
        /// library's.
        /// </summary>
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Each enum holds only the member the mod names; Jötunn's CompatibilityLevel and
    /// VersionStrictness have more members, such as NotEnforced and None.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            Level = enforceModOnClients;
            Strictness = enforceSameVersion;
        }

        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
    }
}

namespace Jotunn.Configs
{
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Extensions
{
    // Plugin.cs imports this namespace but calls nothing in it; this marker only lets it resolve.
    internal static class Marker
    {
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceTable;
            FixReference = fixReference;
        }

        public GameObject PiecePrefab { get; }
        public string PieceTable { get; }
        public bool FixReference { get; }
        public string[] Usage { get; set; } = new string[0];
        public Piece Piece => PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
    }

    public sealed class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            // Tokens for any language other than the one selected when this is called are dropped,
            // and the rest go straight into the game's Localization. Jötunn instead keeps every
            // language's tokens and applies the matching set when the game's language is chosen.
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (KeyValuePair<string, string> token in tokens) Localization.instance.AddWord(token.Key, token.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly Dictionary<string, GameObject> vanilla = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> custom = new Dictionary<string, GameObject>();
        private GameObject container;

        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        public GameObject GetPrefab(string name)
        {
            if (custom.TryGetValue(name, out GameObject found) && found) return found;
            return vanilla.TryGetValue(name, out found) && found ? found : null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container)
            {
                container = new GameObject("Jotunn prefab container");
                container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            custom[name] = clone;
            return clone;
        }

        // Host: the game has loaded its prefabs.
        public static void LoadVanilla(IEnumerable<GameObject> prefabs)
        {
            foreach (GameObject prefab in prefabs) Instance.vanilla[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static void Reset()
        {
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
        }
    }

    public sealed class PieceManager
    {
        private readonly Dictionary<string, List<CustomPiece>> tables = new Dictionary<string, List<CustomPiece>>();

        public static PieceManager Instance { get; private set; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece || string.IsNullOrEmpty(customPiece.PieceTable)) return false;
            foreach (List<CustomPiece> table in tables.Values)
                foreach (CustomPiece piece in table) if (piece.PiecePrefab.name == customPiece.PiecePrefab.name) return false;
            if (!tables.TryGetValue(customPiece.PieceTable, out List<CustomPiece> pieces)) tables[customPiece.PieceTable] = pieces = new List<CustomPiece>();
            pieces.Add(customPiece);
            return true;
        }

        // Host: the pieces in a named table (the Hammer's, say), in the order they were added.
        public IReadOnlyList<CustomPiece> GetPieces(string pieceTable)
        {
            return tables.TryGetValue(pieceTable, out List<CustomPiece> pieces) ? pieces : new List<CustomPiece>();
        }

        internal static void Reset()
        {
            Instance = new PieceManager();
        }
    }

    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // No renderer here: the icon is a blank sprite named after what it shows.
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target) throw new ArgumentNullException(nameof(target));
            return new Sprite(target.name + " icon");
        }
    }

    public sealed class LocalizationManager
    {
        private CustomLocalization localization = new CustomLocalization();

        public static LocalizationManager Instance { get; private set; } = new LocalizationManager();

        public CustomLocalization GetLocalization()
        {
            return localization;
        }

        internal static void Reset()
        {
            Instance = new LocalizationManager();
        }
    }
}
