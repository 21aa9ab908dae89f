/*
 * Builds a placeable job board at load time and a matching ghost for placement. Load runs first
 * and fills the shared _mesh and _material once: it reads two embedded resources, decodes the
 * texture, and copies the sign's material. Build then clones "sign" and strips it down to the bare
 * root. Model adds the new model as a child, and Build registers the result through Jotunn. Ghost
 * reuses the same cached mesh and material, so it only returns something after a Build call has
 * loaded them. Describe only feeds the log line that reports the copied material.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Assets;
using JetBrains.Annotations;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// <para>
    /// The job board piece: a clone of the game's "sign" prefab. The sign's own components, children, colliders
    /// and renderers are removed, and the board's own mesh is put in their place. That mesh is loaded from this
    /// assembly's resources and dressed in a copy of the sign's material with the board's own texture.
    /// </para>
    /// <para>
    /// "sign" itself stays untouched, so nothing that uses the game's sign changes.
    /// </para>
    /// </summary>
    internal static class JobBoardPiece
    {
        /// <summary>
        /// Names of manifest resources embedded in this assembly. When either is missing, Resource
        /// returns null and Load gives up.
        /// </summary>
        private const string MeshResource = "ALIVE.Assets.job_board.alvm";
        private const string AlbedoResource = "ALIVE.Assets.job_board_albedo.jpg";

        /// <summary>
        /// The scale applied to the board's model.
        /// </summary>
        internal const float Scale = 2.56f;

        /// <summary>
        /// Load assigns this and _material together, and only at its end, once every step has
        /// succeeded. Either being null therefore means nothing is loaded. Every board and every
        /// ghost share this one mesh.
        /// </summary>
        [CanBeNull]
        private static Mesh _mesh;
        [CanBeNull]
        private static Material _material;

        /// <summary>
        /// Builds ALIVE_JobBoard over the game's own sign. Never throws: what it cannot build is logged, and the
        /// board simply will not show.
        /// </summary>
        internal static void Build(IAliveLog log)
        {
            try
            {
                // After a first success, Load returns true straight away from the cache, so a
                // repeated Build does not read the resources again.
                if (!Load(log))
                {
                    return;
                }

                // Jotunn returns null here when the game has no prefab named "sign".
                GameObject board = PrefabManager.Instance.CreateClonedPrefab("ALIVE_JobBoard", "sign");
                if (board is null)
                {
                    log?.Warning("ALIVE: this game has no 'sign' to build the job board piece from; ALIVE's boards will not show.");
                    return;
                }

                // Passing true also finds components on inactive children. DestroyImmediate
                // removes each one at once, so the GetComponents calls further down no longer see
                // what was already removed.
                foreach (Sign sign in board.GetComponentsInChildren<Sign>(true))
                {
                    UnityEngine.Object.DestroyImmediate(sign);
                }

                foreach (WearNTear wear in board.GetComponentsInChildren<WearNTear>(true))
                {
                    UnityEngine.Object.DestroyImmediate(wear);
                }

                // The root's layer is kept so the new model can go on that same layer.
                int layer = board.layer;
                // The loop counts down because destroying a child shifts the indices of the
                // children after it. Counting down keeps every remaining index valid.
                for (int i = board.transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = board.transform.GetChild(i);
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }

                // Only the root's own components are left to remove here; those on children went
                // with the children.
                foreach (Collider collider in board.GetComponents<Collider>())
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }

                foreach (Renderer renderer in board.GetComponents<Renderer>())
                {
                    UnityEngine.Object.DestroyImmediate(renderer);
                }

                foreach (MeshFilter filter in board.GetComponents<MeshFilter>())
                {
                    UnityEngine.Object.DestroyImmediate(filter);
                }

                // Passing false gives the model the shared _material rather than a see-through
                // copy.
                GameObject model = Model(board.transform, layer, false);

                // Solid, with a box around the model's own mesh.
                BoxCollider body = model.AddComponent<BoxCollider>();
                // The collider sits on the scaled model, so the mesh-space bounds scale with it.
                // For example, a mesh 1.2 units wide gives a collider 1.2 × 2.56 ≈ 3.1 m wide.
                Bounds bounds = _mesh.bounds;
                body.center = bounds.center;
                body.size = bounds.size;

                // Without a Piece component, the name, description and cost are left exactly as
                // the clone has them.
                Piece piece = board.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = "Job board";
                    piece.m_description = "ALIVE's job board. Only an admin with the ALIVE Admin Tool puts one up or takes one down.";
                    // With this false, players cannot remove the board in the usual way.
                    piece.m_canBeRemoved = false;

                    // Placing a board costs nothing.
                    piece.m_resources = Array.Empty<Piece.Requirement>();
                }

                // Persistent, so the board's ZDO is kept.
                ZNetView view = board.GetComponent<ZNetView>();
                // When there is no ZNetView, the persistence flag is not set.
                if (view != null)
                {
                    view.m_persistent = true;
                }

                // Registering it makes the prefab exist under the name ALIVE_JobBoard.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(board, false));
                // The triangle count is the index count divided by 3, and the width is Scale times
                // the mesh width. For example, 1.2 units gives "3.1 m wide".
                log?.Info("ALIVE: the job board piece is ready (" + (_mesh.triangles.Length / 3)
                    + " triangles, " + (Scale * bounds.size.x).ToString("0.0", CultureInfo.InvariantCulture) + " m wide).");
            }
            catch (Exception ex)
            {
                // Any throw above, including one from MeshFile.Read inside Load, ends here, and no
                // board is registered.
                log?.Failure("ALIVE: could not build the job board piece; ALIVE's boards will not show in this game session.", ex);
            }
        }

        /// <summary>
        /// The ghost shown while one is being placed: the same model in a see-through copy of the material,
        /// casting no shadows. Null when the model is not available.
        /// </summary>
        [CanBeNull]
        internal static GameObject Ghost()
        {
            // Both stay null until a Build call has run Load successfully.
            if (_mesh is null || _material is null)
            {
                return null;
            }

            GameObject root = new GameObject("ALIVE_JobBoardGhost");
            // The ghost uses layer 0 and gets its own copy of the material.
            GameObject model = Model(root.transform, 0, true);
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Shadows are turned off on every renderer the ghost model holds.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            return root;
        }

        /// <summary>
        /// Makes a child of parent, scaled by Scale, that shares the single cached mesh. It relies
        /// on Load having set _mesh and _material first.
        /// </summary>
        private static GameObject Model(Transform parent, int layer, bool ghost)
        {
            GameObject model = new GameObject("ALIVE_JobBoardModel") { layer = layer };
            model.transform.SetParent(parent, false);
            model.transform.localScale = Vector3.one * Scale;
            model.AddComponent<MeshFilter>().sharedMesh = _mesh;

            // A real board uses _material itself; a ghost gets a new copy, so the shared one is
            // never changed.
            Material material = ghost ? new Material(_material) : _material;
            if (ghost)
            {
                material.name = "ALIVE_JobBoardGhost";
            }

            // The ghost has its own copy, made see-through, so the shared material is never changed.
            if (ghost && material.HasProperty("_Color"))
            {
                // This alpha only has an effect when the material has a "_Color" property.
                material.color = new Color(1f, 1f, 1f, 0.55f);
            }

            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            return model;
        }

        private static bool Load(IAliveLog log)
        {
            // Both cached, so nothing is read or built again.
            if (_mesh != null && _material != null)
            {
                return true;
            }

            byte[] meshBytes = Resource(MeshResource);
            byte[] imageBytes = Resource(AlbedoResource);
            if (meshBytes is null || imageBytes is null)
            {
                log?.Warning("ALIVE: the job board model is not in this build; ALIVE's boards will not show.");
                return false;
            }

            // The 2×2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image. The true argument asks for mipmaps.
            Texture2D albedo = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "ALIVE_JobBoard_Albedo" };
            // LoadImage returns false when the bytes are not an image it can decode.
            if (!ImageConversion.LoadImage(albedo, imageBytes))
            {
                log?.Warning("ALIVE: the job board's texture could not be read; ALIVE's boards will not show.");
                return false;
            }

            // Clamp keeps the image from repeating at its edges. An aniso level of 4 improves how
            // it looks at shallow viewing angles.
            albedo.wrapMode = TextureWrapMode.Clamp;
            albedo.anisoLevel = 4;

            // The material is a copy of the sign's own, so the board uses the game's shader. What it holds is
            // logged.
            GameObject wood = PrefabManager.Instance.GetPrefab("sign");
            // The first MeshRenderer that has a material is used; other renderer types are passed
            // over.
            Renderer donor = null;
            if (wood != null)
            {
                foreach (Renderer renderer in wood.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is MeshRenderer && renderer.sharedMaterial != null)
                    {
                        donor = renderer;
                        break;
                    }
                }
            }

            if (donor is null)
            {
                log?.Warning("ALIVE: 'sign' has no material to dress the job board in; ALIVE's boards will not show.");
                return false;
            }

            // The copy lets the sign's own material stay unchanged.
            Material material = new Material(donor.sharedMaterial) { name = "ALIVE_JobBoard" };
            log?.Info("ALIVE: the job board is dressed in the material of 'sign': " + Describe(material) + ".");

            // None of the sign's own maps belongs to the board: they are cleared, and only the board's albedo
            // is used.
            foreach (string slot in material.GetTexturePropertyNames())
            {
                // A slot is cleared only when it is both on the material and listed in OwnLayout.
                if (OwnLayout.Contains(slot))
                {
                    material.SetTexture(slot, null);
                }
            }

            // Resetting tiling to one and offset to zero maps the mesh's UVs straight onto the
            // image.
            material.mainTexture = albedo;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;

            if (material.HasProperty("_Color"))
            {
                // Opaque white: the image already is the board.
                material.color = Color.white;
            }

            if (material.HasProperty("_Metallic"))
            {
                // Metallic 0 and glossiness 0.15 are set only when the shader has those
                // properties.
                material.SetFloat("_Metallic", 0f);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.15f);
            }

            // Turning these keywords off matches the maps cleared above, so the shader does not
            // expect them.
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_EMISSION");

            // The mesh is built last; if it throws, both fields stay null and Build's catch logs
            // the failure.
            _mesh = BuildMesh(MeshFile.Read(meshBytes));
            _material = material;
            return true;
        }

        /// <summary>
        /// One line about what a material holds: the shader, each texture with its tiling, each float and
        /// colour, and the enabled keywords.
        /// </summary>
        private static string Describe(Material material)
        {
            // The try keeps whatever was appended before a failure, and the error text is added
            // after it.
            StringBuilder sb = new StringBuilder();
            try
            {
                Shader shader = material.shader;
                sb.Append("shader ").Append(shader != null ? shader.name : "none");
                if (shader == null)
                {
                    return sb.ToString();
                }

                // Each shader property is read according to its type; any other property type is
                // skipped.
                int count = shader.GetPropertyCount();
                for (int i = 0; i < count; i++)
                {
                    string name = shader.GetPropertyName(i);
                    switch (shader.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Texture:
                            Texture texture = material.GetTexture(name);
                            Vector2 scale = material.GetTextureScale(name);
                            sb.Append("; ").Append(name).Append('=')
                                .Append(texture != null ? texture.name : "none");
                            // Only tiling that differs from 1×1 is written out.
                            if (scale != Vector2.one)
                            {
                                sb.Append(" tiled ").Append(Number(scale.x)).Append('x').Append(Number(scale.y));
                            }

                            break;

                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            sb.Append("; ").Append(name).Append('=').Append(Number(material.GetFloat(name)));
                            break;

                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            Color color = material.GetColor(name);
                            sb.Append("; ").Append(name).Append("=(").Append(Number(color.r)).Append(',')
                                .Append(Number(color.g)).Append(',').Append(Number(color.b)).Append(',')
                                .Append(Number(color.a)).Append(')');
                            break;
                    }
                }

                // Enabled keywords are joined with spaces; the result is empty when there are
                // none.
                sb.Append("; keywords ").Append(string.Join(" ", material.shaderKeywords));
            }
            catch (Exception ex)
            {
                sb.Append(" (could not read the rest: ").Append(ex.Message).Append(')');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats with up to three decimals and an invariant culture. For example, 0.15 becomes
        /// "0.15", 1 becomes "1" and 2.5641 becomes "2.564".
        /// </summary>
        private static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static Mesh BuildMesh(MeshFile file)
        {
            // The file holds flat arrays: three floats per position and per normal, and two per
            // UV. Vertex i reads Positions[3i..3i+2] and Uvs[2i..2i+1].
            int vertexCount = file.VertexCount;
            Vector3[] positions = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                positions[i] = new Vector3(file.Positions[i * 3], file.Positions[i * 3 + 1], file.Positions[i * 3 + 2]);
                normals[i] = new Vector3(file.Normals[i * 3], file.Normals[i * 3 + 1], file.Normals[i * 3 + 2]);
                uvs[i] = new Vector2(file.Uvs[i * 2], file.Uvs[i * 2 + 1]);
            }

            Mesh mesh = new Mesh { name = "ALIVE_JobBoard" };
            // 16-bit indices can only address vertices 0 to 65535, so any larger count switches to
            // 32-bit. This is set before the triangles are assigned.
            mesh.indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uvs;
            // The vertices are assigned before the triangles, because Unity checks each index
            // against the vertex count.
            mesh.triangles = file.Indices;

            // Build reads these bounds for the collider and for the logged width.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns null when no resource with that name is embedded in the assembly.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using Stream stream = typeof(JobBoardPiece).Assembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                return null;
            }

            using MemoryStream copy = new MemoryStream();
            // The stream is copied into memory to get the whole resource as one byte array.
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>
        /// The texture slots of the sign's material that are cleared on the board's copy.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> OwnLayout = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "_BumpMap",
            "_NormalMap",
            "_MetallicGlossMap",
            "_SpecGlossMap",
            "_OcclusionMap",
            "_EmissionMap",
            "_ParallaxMap",
            "_DetailAlbedoMap",
            "_DetailNormalMap",
            "_DetailMask"
        };
    }
}
