// Stand-in for UnityEngine's rendering and physics components (Renderer, MeshRenderer, MeshFilter,
// Mesh, Material, Shader, LineRenderer, Sprite, Rigidbody, Collider, CapsuleCollider) and KeyCode:
// the engine can't be had here. Nothing is drawn and no physics steps: these keep what is set on
// them, and the Mesh computes its normals.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        public int positionCount;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader.name;
        }
    }

    public class Shader : Object
    {
        private Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name) => new Shader(name);
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
        private readonly List<Vector3> m_vertices = new List<Vector3>();
        private readonly List<Vector3> m_normals = new List<Vector3>();
        private readonly List<Vector2> m_uv = new List<Vector2>();
        private readonly List<int> m_triangles = new List<int>();

        public Vector3[] vertices => m_vertices.ToArray();
        public Vector3[] normals => m_normals.ToArray();
        public Vector2[] uv => m_uv.ToArray();
        public int[] triangles => m_triangles.ToArray();
        public int vertexCount => m_vertices.Count;

        public void SetVertices(List<Vector3> inVertices) => Replace(m_vertices, inVertices);

        public void SetNormals(List<Vector3> inNormals) => Replace(m_normals, inNormals);

        /// <summary>Only channel 0 is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                Replace(m_uv, uvs);
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => Replace(m_triangles, triangles);

        /// <summary>Each vertex gets the normalized sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Count];
            for (int i = 0; i + 2 < m_triangles.Count; i += 3)
            {
                Vector3 a = m_vertices[m_triangles[i]];
                Vector3 e1 = m_vertices[m_triangles[i + 1]] - a;
                Vector3 e2 = m_vertices[m_triangles[i + 2]] - a;
                var face = new Vector3(e1.y * e2.z - e1.z * e2.y, e1.z * e2.x - e1.x * e2.z, e1.x * e2.y - e1.y * e2.x);
                for (int k = 0; k < 3; k++)
                {
                    sums[m_triangles[i + k]] += face;
                }
            }
            Replace(m_normals, sums.Select(n => n.normalized).ToList());
        }

        /// <summary>Nothing reads bounds here: there is no renderer to cull with them.</summary>
        public void RecalculateBounds()
        {
        }

        private static void Replace<T>(List<T> target, List<T> source)
        {
            target.Clear();
            target.AddRange(source);
        }
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public float mass = 1f;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        /// <summary>Changes the velocity as the force would over this frame; no physics step moves the body.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity += force * (Time.deltaTime / mass);
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * Time.deltaTime;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / mass;
                    break;
                default:
                    linearVelocity += force;
                    break;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
    }

    public enum KeyCode
    {
        None = 0,
        RightAlt = 307,
        LeftAlt = 308
    }
}
