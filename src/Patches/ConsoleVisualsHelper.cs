/*
 * Restyles an upgrade console in place by matching each MeshRenderer and SpriteRenderer under it
 * to the renderer at the same relative path in the campaign console template, then copying
 * materials, meshes, sprites and colors. Renderers with no counterpart whose names suggest a
 * no-save marking are disabled instead. A static set of instance IDs means each console root is
 * processed at most once until one of the reset methods clears it. When a call changes nothing, a
 * listing of every renderer under the root is logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace EndlessSave.Patches
{
    internal static class ConsoleVisualsHelper
    {
        /// <summary>
        /// Holds the instance IDs of console roots already handled; every call shares it, and only
        /// the two reset methods empty it.
        /// </summary>
        private static readonly HashSet<int> SwappedConsoleVisuals = new HashSet<int>();
        /// <summary>
        /// Clear cached console state.
        /// </summary>
        public static void ResetRunCaches()
        {
            // After clearing, the next call for any console runs the full swap again.
            SwappedConsoleVisuals.Clear();
        }

        /// <summary>
        /// Full cache reset.
        /// </summary>
        public static void ResetCaches()
        {
            // Clears the same set as ResetRunCaches, since that set is the only cached state here.
            SwappedConsoleVisuals.Clear();
        }

        /// <summary>
        /// Copy per-node visual bindings from the CampaignConsole template. Nodes are
        /// matched by their path relative to the console root; materials, meshes and
        /// sprites are copied, and nodes without a template counterpart that look like
        /// no-save overlays are hidden. Colliders and gameplay references are
        /// left untouched so this console still clicks into the editor panel.
        /// </summary>
        public static void TryApplyCampaignConsoleVisuals(Transform computerRoot)
        {
            if (computerRoot == null)
            {
                return;
            }
            // The ID is recorded before the name and template checks, so a root that fails them is
            // also skipped on later calls until a reset.
            int id = computerRoot.gameObject.GetInstanceID();
            if (!SwappedConsoleVisuals.Add(id))
            {
                return;
            }
            // Only rewrite or remove no-save overlays when the object name explicitly identifies
            // a console upgrade instance. Some console internals may include substrings like
            // disabled/blocked for unrelated visuals, so gate destructive cleanup by name.
            if (computerRoot.name.IndexOf("upgradeconsole", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }


            // Without a template both loops are skipped and applied stays zero, so the call ends
            // in the diagnostic listing.
            Transform campaignConsole = AssetLookupHelper.GetCampaignConsoleTemplate();
            int applied = 0;
            if (campaignConsole != null)
            {
                // Template lookups are built once per call and keyed by path relative to the
                // template root, so a target node matches only a template node with the identical
                // chain of names.
                var templateMeshes = CollectByRelativePath<MeshRenderer>(campaignConsole);
                var templateFilters = CollectByRelativePath<MeshFilter>(campaignConsole);
                var templateSprites = CollectByRelativePath<SpriteRenderer>(campaignConsole);

                foreach (var kvp in CollectByRelativePath<MeshRenderer>(computerRoot))
                {
                    string relPath = kvp.Key;
                    MeshRenderer targetRenderer = kvp.Value;
                    if (targetRenderer == null)
                    {
                        continue;
                    }

                    if (templateMeshes.TryGetValue(relPath, out MeshRenderer srcRenderer) && srcRenderer != null)
                    {
                        // Assigning only when the materials differ keeps applied at zero for a
                        // console that already matches, so that case shows up as a diagnostic
                        // rather than as changes.
                        if (!MaterialsEqual(targetRenderer.sharedMaterials, srcRenderer.sharedMaterials))
                        {
                            targetRenderer.sharedMaterials = srcRenderer.sharedMaterials;
                            applied++;
                            // An empty relative path means the renderer sits on the root itself,
                            // so the root's name is logged in its place.
                            Plugin.Log.LogDebug($"Updated console materials on '{(relPath == "" ? computerRoot.name : relPath)}' to Campaign visuals.");
                        }
                        if (templateFilters.TryGetValue(relPath, out MeshFilter srcFilter) && srcFilter != null)
                        {
                            // The mesh is read from the target renderer's own GameObject; nothing
                            // changes when that object has no MeshFilter or the template mesh is
                            // null.
                            MeshFilter tf = targetRenderer.GetComponent<MeshFilter>();
                            if (tf != null && tf.sharedMesh != srcFilter.sharedMesh && srcFilter.sharedMesh != null)
                            {
                                tf.sharedMesh = srcFilter.sharedMesh;
                                applied++;
                                Plugin.Log.LogDebug($"Updated console mesh on '{(relPath == "" ? computerRoot.name : relPath)}' to '{srcFilter.sharedMesh.name}'.");
                            }
                        }
                    }
                    else if (LooksLikeNoSaveOverlay(targetRenderer.name, targetRenderer.sharedMaterials))
                    {
                        // Disabling only stops drawing; the GameObject and its colliders stay in
                        // place.
                        targetRenderer.enabled = false;
                        applied++;
                        Plugin.Log.LogDebug($"Hid no-save MeshRenderer overlay '{relPath}'.");
                    }
                }

                foreach (var kvp in CollectByRelativePath<SpriteRenderer>(computerRoot))
                {
                    string relPath = kvp.Key;
                    SpriteRenderer target = kvp.Value;
                    if (target == null)
                    {
                        continue;
                    }

                    if (templateSprites.TryGetValue(relPath, out SpriteRenderer src) && src != null)
                    {
                        // Sprite and color are copied together whenever either one differs.
                        if (target.sprite != src.sprite || target.color != src.color)
                        {
                            target.sprite = src.sprite;
                            target.color = src.color;
                            applied++;
                            Plugin.Log.LogDebug($"Updated SpriteRenderer '{relPath}' to Campaign sprite.");
                        }
                    }
                    else if (LooksLikeNoSaveOverlay(target.name, null, target.sprite))
                    {
                        // Sprite renderers are judged on their object and sprite names only,
                        // because no materials are passed to the check.
                        target.enabled = false;
                        applied++;
                        Plugin.Log.LogDebug($"Hid no-save SpriteRenderer overlay '{relPath}'.");
                    }
                }
            }

            // Zero covers three cases: a missing template, a console that already matched, or
            // paths that lined up with nothing.
            if (applied == 0)
            {
                var sb = new StringBuilder();
                sb.Append("Console visual diag [" + computerRoot.name + "]:");
                foreach (MeshRenderer mr in computerRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // A null slot prints as "null" and a null array as "none".
                    string matNames = mr.sharedMaterials != null ? string.Join(",", Array.ConvertAll(mr.sharedMaterials, m => m != null ? m.name : "null")) : "none";
                    var mf = mr.GetComponent<MeshFilter>();
                    sb.Append(" MR('" + GetRelativePath(computerRoot, mr.transform) + "', mesh='" + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "none") + "', mats=[" + matNames + "])");
                }
                foreach (SpriteRenderer sr in computerRoot.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    sb.Append(" SR('" + GetRelativePath(computerRoot, sr.transform) + "', sprite='" + (sr.sprite != null ? sr.sprite.name : "none") + "')");
                }
                Plugin.Log.LogDebug(sb.ToString());
            }
        }

        /// <summary>
        /// Maps each component of type T under root, including inactive ones and the root itself,
        /// to its slash-separated path from root.
        /// </summary>
        private static Dictionary<string, T> CollectByRelativePath<T>(Transform root) where T : Component
        {
            var result = new Dictionary<string, T>();
            foreach (var component in root.GetComponentsInChildren<T>(true))
            {
                if (component == null)
                {
                    continue;
                }

                string path = GetRelativePath(root, component.transform);
                // Sibling objects with the same name produce the same path, and only the first
                // component found is kept.
                if (!result.ContainsKey(path))
                {
                    result[path] = component;
                }
            }
            return result;
        }

        /// <summary>
        /// For a target at Root/Screen/Icon, the loop collects "Icon" and then "Screen", and the
        /// reversed result is "Screen/Icon"; the root itself maps to "".
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            if (target == root)
            {
                return "";
            }
            var names = new List<string>();
            // If target is not under root, the loop climbs to the top of the hierarchy and returns
            // the full chain of names.
            for (Transform t = target; t != null && t != root; t = t.parent)
            {
                names.Add(t.name);
            }
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Compares slot by slot with Unity's object equality, so the same materials in a different
        /// order count as different.
        /// </summary>
        private static bool MaterialsEqual(Material[] a, Material[] b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool LooksLikeNoSaveOverlay(string objName, Material[] mats, Sprite sprite = null)
        {
            // Builds one lowercase string from the object name, the sprite name and every non-null
            // material name, separated by spaces. For example, object "Icon" with material
            // "RedX_Mat" gives "icon redx_mat".
            var sb = new StringBuilder((objName ?? "").ToLowerInvariant());
            if (sprite != null)
            {
                sb.Append(" ").Append(sprite.name.ToLowerInvariant());
            }
            if (mats != null)
            {
                foreach (Material m in mats)
                {
                    if (m != null)
                    {
                        sb.Append(" ").Append(m.name.ToLowerInvariant());
                    }
                }
            }
            string s = sb.ToString();
            // Matching is by substring anywhere in the combined string, so "icon redx_mat" returns
            // true through "redx".
            return s.Contains("nosave") || s.Contains("no_save") || s.Contains("cross") ||
                   s.Contains("redx") || s.Contains("cancel") || s.Contains("disabled") ||
                   s.Contains("blocked");
        }
    }
}
