/*
 * Builds two procedural meshes in local space for a chest shown as a feeding trough: a wooden
 * frame made of boxes and a low arched feed surface. Each public getter builds its mesh on the
 * first call and keeps it in a static field, so every later caller gets the same Mesh instance.
 * AddBox turns each box into six quads, and AddQuad appends four vertices and two triangles to the
 * shared lists. All four lists grow in step, so a list index is also a vertex index, and the lists
 * are handed to the mesh only after every part is added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingHusbandry.Features.Trough
{
    public static class TroughMeshBuilder
    {
        /// <summary>
        /// Each field is set once, on the first call to its getter, and then returned to every
        /// caller, so all troughs share one mesh.
        /// </summary>
        private static Mesh s_troughMesh;
        private static Mesh s_feedMesh;

        /// <summary>
        /// Procedural wooden feeding trough mesh: four legs, two base beams, a floor and four walls.
        /// Caches one shared mesh.
        /// </summary>
        public static Mesh GetOrCreateTroughMesh()
        {
            if (s_troughMesh != null) return s_troughMesh;

            Mesh mesh = new Mesh();
            mesh.name = "VH_ProceduralTroughMesh";

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // 1. Four wooden legs (corner posts)
            float legW = 0.08f;
            float legH = 0.54f;
            // Leg centres sit at x = ±fZ and z = ±sZ, and the y centre is legH * 0.5, so each leg
            // runs from y = 0 up to 0.54.
            float fZ = 0.56f;
            float sZ = 0.26f;

            // Legs
            AddBox(verts, norms, uvs, tris, new Vector3(-fZ, legH * 0.5f, -sZ), new Vector3(legW, legH, legW));
            AddBox(verts, norms, uvs, tris, new Vector3(fZ, legH * 0.5f, -sZ), new Vector3(legW, legH, legW));
            AddBox(verts, norms, uvs, tris, new Vector3(-fZ, legH * 0.5f, sZ), new Vector3(legW, legH, legW));
            AddBox(verts, norms, uvs, tris, new Vector3(fZ, legH * 0.5f, sZ), new Vector3(legW, legH, legW));

            // 2. Horizontal base beams connecting the legs
            float beamH = 0.06f;
            float beamW = 0.07f;
            // Each beam lies along z under one pair of legs. Its length, 0.26 * 2 + 0.08 + 0.04 =
            // 0.64, covers the legs' outer faces at ±0.30 and overhangs each end by 0.02.
            float spanZ = sZ * 2f + legW + 0.04f;
            AddBox(verts, norms, uvs, tris, new Vector3(-fZ, beamH * 0.5f, 0f), new Vector3(beamW, beamH, spanZ));
            AddBox(verts, norms, uvs, tris, new Vector3(fZ, beamH * 0.5f, 0f), new Vector3(beamW, beamH, spanZ));

            // 3. Trough floor and walls
            float floorH = 0.18f;
            float floorD = 0.04f;
            // innerW = 1.12 - 0.08 = 1.04 and innerL = 0.52 - 0.08 = 0.44. The floor box spans y
            // 0.18 to 0.22, and 0.22 is the feed mound's starting height in TroughVisualizer.
            float innerW = fZ * 2f - legW;
            float innerL = sZ * 2f - legW;
            AddBox(verts, norms, uvs, tris, new Vector3(0f, floorH + floorD * 0.5f, 0f), new Vector3(innerW, floorD, innerL));

            // wallH = 0.54 - 0.18 = 0.36, centred at wallY = 0.36, so the walls run from the
            // floor's underside to the top of the legs. The walls are centred on the leg lines,
            // and the legs fill the corners where they meet.
            float wallH = legH - floorH;
            float wallTh = 0.045f;
            float wallY = floorH + (wallH * 0.5f);

            // Z walls: Back (-z) and Front (+z)
            AddBox(verts, norms, uvs, tris, new Vector3(0f, wallY, -sZ), new Vector3(innerW, wallH, wallTh));
            AddBox(verts, norms, uvs, tris, new Vector3(0f, wallY, sZ), new Vector3(innerW, wallH, wallTh));

            // X walls: Left (-x) and Right (+x)
            AddBox(verts, norms, uvs, tris, new Vector3(-fZ, wallY, 0f), new Vector3(wallTh, wallH, innerL));
            AddBox(verts, norms, uvs, tris, new Vector3(fZ, wallY, 0f), new Vector3(wallTh, wallH, innerL));

            // Eleven boxes at 24 vertices each give 264 vertices and 132 triangles, and the
            // indices in tris point into verts.
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            s_troughMesh = mesh;
            return s_troughMesh;
        }

        /// <summary>
        /// Procedural straw mound surface laid inside the trough. Caches one shared mesh.
        /// </summary>
        public static Mesh GetOrCreateFeedMesh()
        {
            if (s_feedMesh != null) return s_feedMesh;

            Mesh mesh = new Mesh();
            mesh.name = "VH_ProceduralFeedMesh";

            // A grid of segX by segZ cells gives (7+1) * (4+1) = 40 vertices and 7 * 4 * 2 = 56
            // triangles. A length of 0.44 matches the frame's innerL, and a width of 0.98 fits
            // between the x walls, whose inner faces sit at ±0.5375.
            int segX = 7;
            int segZ = 4;
            float width = 0.98f;
            float length = 0.44f;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            for (int i = 0; i <= segZ; i++)
            {
                float tz = (float)i / segZ;
                float zPos = Mathf.Lerp(-length * 0.5f, length * 0.5f, tz);

                for (int j = 0; j <= segX; j++)
                {
                    float tx = (float)j / segX;
                    float xPos = Mathf.Lerp(-width * 0.5f, width * 0.5f, tx);

                    // Ease profile: mound height rises in middle of width and along length
                    float arcX = Mathf.Sin(tx * Mathf.PI);
                    float arcZ = Mathf.Sin(tz * Mathf.PI);
                    float yPos = arcX * arcZ * 0.07f;

                    verts.Add(new Vector3(xPos, yPos, zPos));
                    norms.Add(Vector3.up);
                    // The texture repeats 2.5 times across the mound and 1.5 times along it.
                    uvs.Add(new Vector2(tx * 2.5f, tz * 1.5f));
                }
            }

            for (int i = 0; i < segZ; i++)
            {
                for (int j = 0; j < segX; j++)
                {
                    // Indexing is row-major with a stride of segX + 1 = 8, so for i = 1, j = 2 the
                    // cell corners are 10, 11, 18 and 19. Both triangles run clockwise when seen
                    // from above, which is Unity's front-face order, so the surface faces up.
                    int vIdx = i * (segX + 1) + j;
                    int vNext = vIdx + 1;
                    int vBelow = (i + 1) * (segX + 1) + j;
                    int vBelowNext = vBelow + 1;

                    tris.Add(vIdx);
                    tris.Add(vBelow);
                    tris.Add(vNext);

                    tris.Add(vNext);
                    tris.Add(vBelow);
                    tris.Add(vBelowNext);
                }
            }

            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // The flat up normals set above are replaced by normals computed from the arched
            // triangles, so the lighting follows the mound's slope.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            s_feedMesh = mesh;
            return s_feedMesh;
        }

        /// <summary>
        /// Each face gets its own four vertices, so the normals stay per face and the edges render
        /// hard. For each face the corners are listed clockwise as seen from outside the box, and
        /// the last two arguments give the face's extent on its two axes for UV sizing.
        /// </summary>
        private static void AddBox(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
                                   Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-half.x, half.y, -half.z),
                center + new Vector3(-half.x, half.y, half.z),
                center + new Vector3(half.x, half.y, half.z),
                center + new Vector3(half.x, half.y, -half.z),
                Vector3.up, size.x, size.z);

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-half.x, -half.y, half.z),
                center + new Vector3(-half.x, -half.y, -half.z),
                center + new Vector3(half.x, -half.y, -half.z),
                center + new Vector3(half.x, -half.y, half.z),
                Vector3.down, size.x, size.z);

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-half.x, -half.y, -half.z),
                center + new Vector3(-half.x, half.y, -half.z),
                center + new Vector3(half.x, half.y, -half.z),
                center + new Vector3(half.x, -half.y, -half.z),
                Vector3.back, size.x, size.y);

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(half.x, -half.y, half.z),
                center + new Vector3(half.x, half.y, half.z),
                center + new Vector3(-half.x, half.y, half.z),
                center + new Vector3(-half.x, -half.y, half.z),
                Vector3.forward, size.x, size.y);

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-half.x, -half.y, half.z),
                center + new Vector3(-half.x, half.y, half.z),
                center + new Vector3(-half.x, half.y, -half.z),
                center + new Vector3(-half.x, -half.y, -half.z),
                Vector3.left, size.z, size.y);

            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(half.x, -half.y, -half.z),
                center + new Vector3(half.x, half.y, -half.z),
                center + new Vector3(half.x, half.y, half.z),
                center + new Vector3(half.x, -half.y, half.z),
                Vector3.right, size.z, size.y);
        }

        private static void AddQuad(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
                                    Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3,
                                    Vector3 normal, float uvWidth, float uvHeight)
        {
            // vOffset is read before anything is appended, so the triangle indices point at the
            // four vertices added just below, even after earlier quads.
            int vOffset = verts.Count;
            verts.Add(v0);
            verts.Add(v1);
            verts.Add(v2);
            verts.Add(v3);

            norms.Add(normal);
            norms.Add(normal);
            norms.Add(normal);
            norms.Add(normal);

            // With a scale of 1, UVs equal the face's size in units, so texture density matches on
            // every box. A 0.64-long beam side gets u from 0 to 0.64.
            float uvScale = 1f;
            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(0f, uvHeight * uvScale));
            uvs.Add(new Vector2(uvWidth * uvScale, uvHeight * uvScale));
            uvs.Add(new Vector2(uvWidth * uvScale, 0f));

            // The quad is split along its v0-v2 diagonal into (0,1,2) and (0,2,3), which keeps the
            // corners' clockwise order.
            tris.Add(vOffset + 0);
            tris.Add(vOffset + 1);
            tris.Add(vOffset + 2);

            tris.Add(vOffset + 0);
            tris.Add(vOffset + 2);
            tris.Add(vOffset + 3);
        }
    }
}
