/*
 * Adds the wagon's physical shapes: sloped box colliders along the cargo bed floor, convex mesh
 * colliders built from given vertices, and cargo collision delegated per load stage. The bed boxes
 * follow the same lateral profile that WagonCargo.InteriorFloor interpolates.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonCollision
    {
        internal static void BuildBed(GameObject wagon)
        {
            // Each pair of neighbouring profile points becomes one slab per side, so there are
            // eight slabs in all.
            float[] lateral = { 0f, 0.5044f, 1.0087f, 1.3835f, 1.6927f }, floor = { 1.91f, 1.995f, 2.245f, 2.605f, 3.065f };
            foreach (int side in new[] { -1, 1 })
                for (int i = 0; i < 4; i++)
                {
                    var patch = new GameObject("BedCollision" + side + "_" + i) { layer = wagon.layer }; patch.transform.SetParent(wagon.transform, false);
                    float horizontal = lateral[i + 1] - lateral[i], vertical = floor[i + 1] - floor[i];
                    // Centred on the segment midpoint and mirrored by side. It is lowered 0.035 so
                    // the 0.09-thick slab sits mostly under the profile line. For i = 0 the centre
                    // is (±0.2522, 1.9175, 0.6).
                    patch.transform.localPosition = new Vector3(side * (lateral[i] + lateral[i + 1]) / 2f, (floor[i] + floor[i + 1]) / 2f - 0.035f, 0.6f);
                    patch.transform.localRotation = Quaternion.Euler(0f, 0f, side * Mathf.Atan2(vertical, horizontal) * Mathf.Rad2Deg);
                    // The length is the segment's hypotenuse plus 0.035 overlap, so neighbouring
                    // slabs meet without gaps. For i = 0 this is √(0.5044² + 0.085²) + 0.035 ≈
                    // 0.547, tilted about 9.6°.
                    var c = patch.AddComponent<BoxCollider>(); c.size = new Vector3(Mathf.Sqrt(horizontal * horizontal + vertical * vertical) + 0.035f, 0.09f, 5.2f);
                }
        }

        internal static void Hull(Transform parent, string name, Vector3[] vertices, int[] triangles)
        {
            var go = new GameObject(name) { layer = parent.root.gameObject.layer }; go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = name }; mesh.vertices = vertices; mesh.triangles = triangles; mesh.RecalculateBounds();
            // Convex is set so the collider can work with moving rigidbodies. The mesh uses the
            // wagon root's layer.
            var c = go.AddComponent<MeshCollider>(); c.sharedMesh = mesh; c.convex = true; go.AddComponent<WagonLoadCollision>();
        }

        internal static void BuildCargo(Transform[] stages)
        {
            CargoCollisionData.Build(stages);
        }
    }
}
