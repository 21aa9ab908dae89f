using System.Collections.Generic;
using UnityEngine;

namespace ALIVE.Server.Adapter
{
    /// <summary>Marks a sentry's body on the server. The component registers its Character while it lives, so the patches
    /// on Character.RPC_Damage and BaseAI.IsEnemy can tell a sentry's body apart at the moment of a blow.</summary>
    internal sealed class ServerSentryBody : MonoBehaviour
    {
        /// <summary>
        /// This set is static and shared by all sentries. Entries are removed only in OnDestroy.
        /// </summary>
        static readonly HashSet<Character> Bodies = new HashSet<Character>();
        Character _me;

        internal static bool Is(Character c) => c != null && Bodies.Contains(c);

        /// <summary>How many sentry bodies are alive on the server.</summary>
        internal static int Count => Bodies.Count;

        void Awake()
        {
            // The Character must already be on the object when Awake runs, or this body is never
            // registered.
            _me = GetComponent<Character>();
            if (_me != null) Bodies.Add(_me);
        }

        void OnDestroy()
        {
            if (_me != null) Bodies.Remove(_me);
        }
    }
}
