/*
 * Builds two procedural meshes on first request and caches them in static fields, so every caller
 * shares the same Mesh instances: an open box-shaped trough and a domed, rippled feed surface. The
 * trough is assembled from axis-aligned boxes through AddBox, which emits six quads via AddQuad
 * into shared vertex, normal, UV and index lists. Those lists are written to the mesh only after
 * every box has been added. The feed surface is a height grid generated directly.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VikingHusbandry.Features.Trough
{
    public static class TroughMeshBuilder
    {
        /// <summary>
        /// Each mesh is built at most once; a Mesh destroyed by Unity compares equal to null, which
        /// makes the next call rebuild it.
        /// </summary>
        private static Mesh s_troughMesh;
        private static Mesh s_feedMesh;

        public static Mesh GetOrCreateTroughMesh()
        {
            if (s_troughMesh != null) return s_troughMesh;

            s_troughMesh = new Mesh();
            s_troughMesh.name = "VH_ProceduralTroughMesh";

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            // Posts are centred at x = ±0.56 and z = ±0.26 and span y 0 to 0.54, so the frame
            // measures 0.56 + 0.04 = 0.6 either side in x (1.2 wide) and 0.26 + 0.04 = 0.3 either
            // side in z (0.6 deep).
            float wallThick = 0.08f;
            float wallHeight = 0.54f;
            float halfW = 0.56f;
            float halfL = 0.26f;

            // --- Corner Posts ---
            // Left Front
            AddBox(verts, norms, uvs, tris, new Vector3(-halfW, wallHeight * 0.5f, -halfL), new Vector3(wallThick, wallHeight, wallThick));
            // Right Front
            AddBox(verts, norms, uvs, tris, new Vector3(halfW, wallHeight * 0.5f, -halfL), new Vector3(wallThick, wallHeight, wallThick));
            // Left Back
            AddBox(verts, norms, uvs, tris, new Vector3(-halfW, wallHeight * 0.5f, halfL), new Vector3(wallThick, wallHeight, wallThick));
            // Right Back
            AddBox(verts, norms, uvs, tris, new Vector3(halfW, wallHeight * 0.5f, halfL), new Vector3(wallThick, wallHeight, wallThick));

            // Bottom Stringers along the sides
            float stringerHeight = 0.06f;
            float stringerThick = 0.07f;
            // Stringers span the full depth plus post thickness and a small overhang: 0.26 × 2 +
            // 0.08 + 0.04 = 0.64.
            float stringerLength = halfL * 2f + wallThick + 0.04f;
            // Left
            AddBox(verts, norms, uvs, tris, new Vector3(-halfW, stringerHeight * 0.5f, 0f), new Vector3(stringerThick, stringerHeight, stringerLength));
            // Right
            AddBox(verts, norms, uvs, tris, new Vector3(halfW, stringerHeight * 0.5f, 0f), new Vector3(stringerThick, stringerHeight, stringerLength));

            // --- Bottom Floor (Elevated to support feed mound) ---
            float floorHeight = 0.04f; // 4cm thickness
            float floorY = 0.18f; // 18cm up
            float floorWidth = halfW * 2f - wallThick;
            float floorLength = halfL * 2f - wallThick;
            // The floor is inset by one wall thickness, giving 1.12 - 0.08 = 1.04 wide and 0.52 -
            // 0.08 = 0.44 deep, and is centred at y = 0.20 so it occupies 0.18 to 0.22.
            AddBox(verts, norms, uvs, tris, new Vector3(0f, floorY + floorHeight * 0.5f, 0f), new Vector3(floorWidth, floorHeight, floorLength));

            // --- 4 Walls above the floor ---
            float innerWallHeight = wallHeight - floorY;
            float innerWallThick = 0.045f;
            // Walls start at the floor's underside and reach the post tops: height 0.54 - 0.18 =
            // 0.36, centred at 0.18 + 0.18 = 0.36.
            float innerWallCenterY = floorY + innerWallHeight * 0.5f;
            
            // Front wall
            AddBox(verts, norms, uvs, tris, new Vector3(0f, innerWallCenterY, -halfL), new Vector3(floorWidth, innerWallHeight, innerWallThick));
            // Back wall
            AddBox(verts, norms, uvs, tris, new Vector3(0f, innerWallCenterY, halfL), new Vector3(floorWidth, innerWallHeight, innerWallThick));
            // Left wall
            AddBox(verts, norms, uvs, tris, new Vector3(-halfW, innerWallCenterY, 0f), new Vector3(innerWallThick, innerWallHeight, floorLength));
            // Right wall
            AddBox(verts, norms, uvs, tris, new Vector3(halfW, innerWallCenterY, 0f), new Vector3(innerWallThick, innerWallHeight, floorLength));

            // The 11 boxes each add 24 vertices, giving 264 vertices and 132 triangles, all in
            // submesh 0.
            s_troughMesh.SetVertices(verts);
            s_troughMesh.SetNormals(norms);
            s_troughMesh.SetUVs(0, uvs);
            s_troughMesh.SetTriangles(tris, 0);
            // Normals were set per face rather than recalculated, which keeps box edges hard;
            // bounds must be recalculated after the vertex data is assigned.
            s_troughMesh.RecalculateBounds();

            return s_troughMesh;
        }

        public static Mesh GetOrCreateFeedMesh()
        {
            if (s_feedMesh != null) return s_feedMesh;

            s_feedMesh = new Mesh();
            s_feedMesh.name = "VH_ProceduralFeedMesh";

            // A 9 × 5 cell grid gives 10 × 6 = 60 vertices and 9 × 5 × 2 = 90 triangles over 1.02
            // by 0.42, just inside the 1.04 by 0.44 trough floor.
            int xSegments = 9;
            int ySegments = 5;
            float width = 1.02f;
            float depth = 0.42f;

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            for (int j = 0; j <= ySegments; j++)
            {
                float vN = j / (float)ySegments;
                float z = Mathf.Lerp(-depth * 0.5f, depth * 0.5f, vN);
                for (int i = 0; i <= xSegments; i++)
                {
                    float uN = i / (float)xSegments;
                    float x = Mathf.Lerp(-width * 0.5f, width * 0.5f, uN);

                    // Sine-shaped bulge in middle, downward slope at edges
                    float curveX = Mathf.Sin(uN * Mathf.PI);
                    float curveZ = Mathf.Sin(vN * Mathf.PI);
                    // The product of two half-sine arches is zero along all four edges and largest
                    // in the middle; the highest grid points (uN = 4/9, vN = 2/5) give about 0.985
                    // × 0.951 ≈ 0.94, so y ≈ 0.084 before ripple.
                    float dome = curveX * curveZ;

                    // Rippled surface to simulate raw grain straw
                    float ripple = Mathf.Sin(x * 12f) * Mathf.Cos(z * 16f) * 0.007f;
                    // The ripple adds at most ±0.007, so edge vertices sit slightly above or below
                    // zero rather than exactly on it.
                    float y = dome * 0.09f + ripple;

                    verts.Add(new Vector3(x, y, z));
                    // These upward normals are replaced by RecalculateNormals below, once the
                    // final heights are known.
                    norms.Add(Vector3.up);
                    // UVs run to 6 across and 3 deep, so the material's texture repeats over the
                    // surface instead of stretching once.
                    uvs.Add(new Vector2(uN * 6f, vN * 3f));
                }
            }

            // Triangles
            for (int j = 0; j < ySegments; j++)
            {
                for (int i = 0; i < xSegments; i++)
                {
                    // Rows are stored one after another, each 10 vertices long; for j = 0, i = 0
                    // the cell uses a = 0, b = 1, c = 10, d = 11.
                    int a = j * (xSegments + 1) + i;
                    int b = a + 1;
                    int c = (j + 1) * (xSegments + 1) + i;
                    int d = c + 1;

                    // With c one row further along +z, the order a, c, b is clockwise seen from
                    // above, so under Unity's clockwise front-face rule both triangles face up.
                    tris.Add(a);
                    tris.Add(c);
                    tris.Add(b);

                    tris.Add(b);
                    tris.Add(c);
                    tris.Add(d);
                }
            }

            s_feedMesh.SetVertices(verts);
            s_feedMesh.SetNormals(norms);
            s_feedMesh.SetUVs(0, uvs);
            s_feedMesh.SetTriangles(tris, 0);
            // Unlike the trough, normals are recalculated here so the dome and ripples shade
            // smoothly; this has to follow SetTriangles.
            s_feedMesh.RecalculateNormals();
            s_feedMesh.RecalculateBounds();

            return s_feedMesh;
        }

        private static void AddBox(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3 center, Vector3 size)
        {
            // Corners are center ± h, listed per face so AddQuad's triangles wind clockwise seen
            // from outside. Vertices are not shared between faces, so each face keeps its own flat
            // normal; each call adds 24 vertices and 36 indices.
            Vector3 h = size * 0.5f;

            // Top
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-h.x,  h.y, -h.z),
                center + new Vector3(-h.x,  h.y,  h.z),
                center + new Vector3( h.x,  h.y,  h.z),
                center + new Vector3( h.x,  h.y, -h.z),
                Vector3.up, size.x, size.z);

            // Bottom
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-h.x, -h.y,  h.z),
                center + new Vector3(-h.x, -h.y, -h.z),
                center + new Vector3( h.x, -h.y, -h.z),
                center + new Vector3( h.x, -h.y,  h.z),
                Vector3.down, size.x, size.z);

            // Front (-Z)
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-h.x, -h.y, -h.z),
                center + new Vector3(-h.x,  h.y, -h.z),
                center + new Vector3( h.x,  h.y, -h.z),
                center + new Vector3( h.x, -h.y, -h.z),
                Vector3.back, size.x, size.y);

            // Back (+Z)
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3( h.x, -h.y,  h.z),
                center + new Vector3( h.x,  h.y,  h.z),
                center + new Vector3(-h.x,  h.y,  h.z),
                center + new Vector3(-h.x, -h.y,  h.z),
                Vector3.forward, size.x, size.y);

            // Left (-X)
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3(-h.x, -h.y,  h.z),
                center + new Vector3(-h.x,  h.y,  h.z),
                center + new Vector3(-h.x,  h.y, -h.z),
                center + new Vector3(-h.x, -h.y, -h.z),
                Vector3.left, size.z, size.y);

            // Right (+X)
            AddQuad(verts, norms, uvs, tris,
                center + new Vector3( h.x, -h.y, -h.z),
                center + new Vector3( h.x,  h.y, -h.z),
                center + new Vector3( h.x,  h.y,  h.z),
                center + new Vector3( h.x, -h.y,  h.z),
                Vector3.right, size.z, size.y);
        }

        private static void AddQuad(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
            Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Vector3 normal, float uvWidth, float uvHeight)
        {
            int startIdx = verts.Count;
            verts.Add(v0); verts.Add(v1); verts.Add(v2); verts.Add(v3);
            norms.Add(normal); norms.Add(normal); norms.Add(normal); norms.Add(normal);

            // UV extents equal the face's size, so the texture repeats once per unit; a post side
            // 0.08 wide by 0.54 tall gets UVs up to (0.08, 0.54).
            float tilingScale = 1.0f;
            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(0f, uvHeight * tilingScale));
            uvs.Add(new Vector2(uvWidth * tilingScale, uvHeight * tilingScale));
            uvs.Add(new Vector2(uvWidth * tilingScale, 0f));

            // Triangles 0-1-2 and 0-2-3 share the diagonal from the first to the third corner;
            // startIdx offsets them onto the four vertices just added.
            tris.Add(startIdx);
            tris.Add(startIdx + 1);
            tris.Add(startIdx + 2);

            tris.Add(startIdx);
            tris.Add(startIdx + 2);
            tris.Add(startIdx + 3);
        }
    }
}
