using System.Collections.Generic;
using UnityEngine;

namespace StickHead
{
    /// <summary>
    /// Living Enemy scan for the Mini-Orb drones (geometric hit test).
    /// The list holds <see cref="Enemy"/> components; HP is never touched here — damage for a mini
    /// drone goes through <see cref="Sync.Impact"/>.
    /// </summary>
    internal static class Enemies
    {
        /// <summary>Everything currently alive, refreshed by <see cref="Refresh"/>.</summary>
        public static readonly List<Enemy> List = new List<Enemy>(64);

        /// <summary>
        /// Earliest time the next non-forced scan may run.
        /// </summary>
        private static float _next;

        public static void Reset()
        {
            List.Clear();
            _next = 0f;
        }

        /// <summary>Scan when due. Self-rate-limited so callers can ask every frame.</summary>
        public static void Refresh(bool force = false)
        {
            if (!force && Time.time < _next) return;
            // A forced scan still pushes the next due time, so forcing also postpones the
            // following routine scan.
            _next = Time.time + 0.35f;

            // Cleared up front: if both scan paths throw, callers see an empty list rather than
            // stale entries.
            List.Clear();

            try
            {
                EnemyDirector d = EnemyDirector.instance;
                if (d != null && d.enemiesSpawned != null)
                {
                    for (int i = 0; i < d.enemiesSpawned.Count; i++)
                    {
                        EnemyParent ep = d.enemiesSpawned[i];
                        if (ep == null || !ep.Spawned) continue;
                        Enemy e = ep.Enemy;
                        if (Alive(e)) List.Add(e);
                    }
                    // Returns even when nothing is alive; the fallback runs only when the director
                    // or its list is missing or throws.
                    return;
                }
            }
            catch { }

            // Fallback when the director or its list is missing: scan loaded Enemies.
            try
            {
                // Unordered whole-scene search; heavier, so it runs only on the fallback path.
                Enemy[] all = Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                    if (Alive(all[i])) List.Add(all[i]);
            }
            catch { }
        }

        /// <summary>Spawned and not already knocked down / despawning — the drones must not hit corpses.</summary>
        public static bool Alive(Enemy e)
        {
            if (e == null) return false;
            try
            {
                GameObject go = e.gameObject;
                if (go == null || !go.activeInHierarchy) return false;
                if (e.CurrentState == EnemyState.Despawn) return false;
                // An enemy without a health component counts as alive while active and not
                // despawning.
                if (e.HasHealth)
                {
                    HealthEnemy h = e.Health;
                    if (h == null || h.dead) return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>World position: CenterTransform when present, else transform.position.</summary>
        public static Vector3 Pos(Enemy e)
        {
            if (e == null) return Vector3.zero;
            try
            {
                Transform ct = e.CenterTransform;
                if (ct != null) return ct.position;
            }
            catch { }
            try { return e.transform.position; } catch { return Vector3.zero; }
        }

        /// <summary>Display name for diagnostics.</summary>
        public static string NameOf(Enemy e)
        {
            try
            {
                if (e != null && e.EnemyParent != null && !string.IsNullOrEmpty(e.EnemyParent.enemyName))
                    return e.EnemyParent.enemyName;
            }
            catch { }
            try { return e != null ? e.name : "Enemy"; } catch { return "Enemy"; }
        }

        /// <summary>Nearest live enemy to <paramref name="from"/> within <paramref name="radius"/>, or null.</summary>
        public static Enemy Nearest(Vector3 from, float radius)
        {
            Refresh();
            Enemy best = null;
            // A radius of zero or less means unlimited range. Radius 5 compares against 25 m²
            // without a square root.
            float bestSq = radius > 0f ? radius * radius : float.MaxValue;
            for (int i = 0; i < List.Count; i++)
            {
                Enemy e = List[i];
                // Rechecked because the list can be up to 0.35 s old.
                if (!Alive(e)) continue;
                float sq = (Pos(e) - from).sqrMagnitude;
                // Strict comparison: on a tie the earlier list entry wins.
                if (sq < bestSq) { bestSq = sq; best = e; }
            }
            return best;
        }
    }
}
