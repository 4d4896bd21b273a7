/*
 * Splits one readable wagon mesh into a body, four wheels, shafts and a front axle, then widens
 * the wheels. Build converts vertices to wagon space, merges coincident and triangle-connected
 * vertices with a union-find, and classifies each connected piece by its bounds against fixed
 * expected positions and sizes. It checks the counts, makes seven mesh copies that differ only in
 * which triangles they keep, and reshapes the wheel copies through WidenWheel. New child objects
 * and a VisualWheelRotation component receive the parts, and the original mesh is swapped for the
 * body only after every part was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WheelMeshBuilder
    {
        /// <summary>
        /// Returns the root with path halving: each step repoints i at its grandparent, so p must
        /// start with p[i] == i.
        /// </summary>
        private static int Find(int[] p, int i)
        { while (p[i] != i) i = p[i] = p[p[i]]; return i; }
        /// <summary>
        /// Hangs a's root under b's root; there is no rank, so only the halving in Find keeps
        /// chains short.
        /// </summary>
        private static void Union(int[] p, int a, int b)
        { p[Find(p, a)] = Find(p, b); }
        private static bool IsSpokeTriangle(int[] indices, int offset, Vector3[] points, float z)
        {
            for (int c = 0; c < 3; c++)
            {
                Vector3 p = points[indices[offset + c]];
                float y = p.y - 1f, dz = p.z - z, r = Mathf.Sqrt(y*y + dz*dz), a = Mathf.Atan2(dz, y);
                float q = Mathf.Round(a / Mathf.PI * 4f) * Mathf.PI / 4f;
                float distance = r * Mathf.Sin(a - q);
                if (r >= 0.595f || !(Mathf.Abs(distance) < 0.07f) && r >= 0.25f) return false;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds a wheel copy with three vertex kinds: 0 for pieces shorter than 0.5 in y (left
        /// in place), 1 for spoke triangles, 2 for the rest, which is stretched 2.2x in x about its
        /// piece center.
        /// </summary>
        private static void WidenWheel(Mesh mesh, Vector3 pivot, Vector3[] points, int[] parents, Dictionary<int,Bounds> bounds, Transform wagon, Transform filter)
        {
            Vector2[] oldUvs = mesh.uv;
            Color[] oldColors = mesh.colors;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var meshTris = new List<int[]>();
            var seen = new Dictionary<long,int>();
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                int[] old = mesh.GetTriangles(sm);
                var tris = new List<int>();
                for (int tri = 0; tri < old.Length; tri += 3)
                {
                    Bounds part = bounds[Find(parents, old[tri])];
                    bool tire = part.size.y < 0.5f;
                    bool spoke = !tire && IsSpokeTriangle(old, tri, points, part.center.z);
                    int kind = tire ? 0 : spoke ? 1 : 2;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int oldIndex = old[tri + corner];
                        // Keying by kind gives a vertex shared by triangles of different kinds a
                        // separate copy, so each copy can move differently.
                        long key = oldIndex * 3L + kind;
                        if (!seen.TryGetValue(key, out int i))
                        {
                            Vector3 p = points[oldIndex];
                            if (!tire)
                            {
                                p.x = part.center.x + (p.x-part.center.x) * (spoke ? 1.5f : 2.2f);
                                if (spoke)
                                {
                                    // Rotates into the frame of the nearest 45 degree line, scales
                                    // only the tangential part by 1.5 and rotates back, so spoke
                                    // length holds. Example: y0 0.3, z0 0.05 gives angle 0, radius
                                    // 0.3, tangent 0.075, so p.y = 1.3 and p.z = center + 0.075.
                                    float y0=p.y-1f, z0=p.z-part.center.z;
                                    float angle=Mathf.Round(Mathf.Atan2(z0,y0)/Mathf.PI*4f)*Mathf.PI/4f;
                                    float radius=y0*Mathf.Cos(angle)+z0*Mathf.Sin(angle);
                                    float tangent=(-y0*Mathf.Sin(angle)+z0*Mathf.Cos(angle))*1.5f;
                                    p.y=1f+radius*Mathf.Cos(angle)-tangent*Mathf.Sin(angle);
                                    p.z=part.center.z+radius*Mathf.Sin(angle)+tangent*Mathf.Cos(angle);
                                }
                            }
                            i = seen[key] = vertices.Count;
                            // Points are in wagon space; they go back to filter-local space minus
                            // the pivot to match the pivot-relative copy.
                            vertices.Add(filter.InverseTransformPoint(wagon.TransformPoint(p))-pivot);
                            // Shorter or empty UV and color arrays fall back to zero and white.
                            uvs.Add(oldUvs.Length>oldIndex?oldUvs[oldIndex]:Vector2.zero);
                            colors.Add(oldColors.Length>oldIndex?oldColors[oldIndex]:Color.white);
                        }
                        tris.Add(i);
                    }
                }
                meshTris.Add(tris.ToArray());
            }
            // Clear comes first because the vertex count changes; triangles skip bounds, which are
            // recomputed at the end.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetColors(colors); mesh.subMeshCount=meshTris.Count;
            for (int sm=0; sm<meshTris.Count; sm++) mesh.SetTriangles(meshTris[sm],sm,false);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        }
        internal static void Build(GameObject wagon)
        {
            MeshFilter[] filters = wagon.transform.Find("HaldorWagonVisual").GetComponentsInChildren<MeshFilter>(true);
            // Nothing is modified before this point, so throwing leaves the wagon as it was.
            if(filters.Length!=1) throw new Exception("Expected one merchant mesh; leaving original visual intact.");
            MeshFilter filter = filters[0]; Mesh mesh = filter.sharedMesh;
            if(!mesh.isReadable) throw new Exception("Merchant mesh is not readable.");

            // Group duplicated tire/wood/metal vertices that Unity split at UV/normal/material boundaries.
            Vector3[] raw = mesh.vertices, v = new Vector3[raw.Length];
            int[] parent = Enumerable.Range(0, raw.Length).ToArray();
            var seen = new Dictionary<Vector3Int,int>();
            for(int i=0;i<raw.Length;i++)
            {
                v[i]=wagon.transform.InverseTransformPoint(filter.transform.TransformPoint(raw[i]));
                // Positions are quantized to 1e-5 units; only vertices rounding to the same key
                // merge.
                var key=new Vector3Int(Mathf.RoundToInt(v[i].x*1e5f),Mathf.RoundToInt(v[i].y*1e5f),Mathf.RoundToInt(v[i].z*1e5f));
                if(seen.TryGetValue(key,out int j)) Union(parent,i,j); else seen[key]=i;
            }
            var tris=new int[mesh.subMeshCount][];
            for(int sm=0;sm<tris.Length;sm++){
                if(mesh.GetTopology(sm)!=MeshTopology.Triangles) throw new Exception("Unsupported merchant topology.");
                tris[sm]=mesh.GetTriangles(sm);
                // Joining every triangle's corners makes each root stand for one connected piece.
                for(int i=0;i<tris[sm].Length;i+=3){Union(parent,tris[sm][i],tris[sm][i+1]);Union(parent,tris[sm][i],tris[sm][i+2]);}
            }
            var bounds=new Dictionary<int,Bounds>();
            // Wagon-space bounds per piece, keyed by root.
            for(int i=0;i<raw.Length;i++){int r=Find(parent,i); if(!bounds.TryGetValue(r,out Bounds b))b=new Bounds(v[i],Vector3.zero);else b.Encapsulate(v[i]);bounds[r]=b;}

            var kind=new Dictionary<int,int>();
            int[] hubs=new int[4];
            foreach(var item in bounds){Bounds b=item.Value;Vector3 p=b.center;
                // A wheel piece sits at y ≈ 1, |z| ≈ 2, |x| > 1.34 and is narrow in x. Index: z >
                // 0 adds 2, x > 0 adds 1, so x > 0, z < 0 gives kind 2; each wheel must own
                // exactly two pieces. Unmatched pieces stay unkeyed and later read as kind 0, the
                // body.
                if(Mathf.Abs(p.y-1f)<.02f&&Mathf.Abs(Mathf.Abs(p.z)-2f)<.02f&&Mathf.Abs(p.x)>1.34f&&b.min.y>=-.01f&&b.max.y<=2.01f&&b.size.x<.6f&&b.size.z<=2.01f){int wheel=(p.z>0?2:0)+(p.x>0?1:0);kind[item.Key]=wheel+1;hubs[wheel]++;}
                else if(b.min.z<-6&&b.max.z<-2.4f&&b.size.x<.3f)kind[item.Key]=5;
                else if(Mathf.Abs(p.z+2)<.1f&&b.size.x>2.5f&&b.size.y<.3f&&b.size.z<.4f)kind[item.Key]=6;}
            if(hubs.Any(c=>c!=2)) throw new Exception("Wheel/hub component validation failed; original mesh retained.");
            if(kind.Values.Count(k=>k==5)!=2||kind.Values.Count(k=>k==6)!=1) throw new Exception("Shaft/front axle mesh validation failed.");

            var parts=new Mesh[7];var pivots=new Vector3[7];
            // Wheel w pivots at x = ±1.44284 (plus for even w), z = -2 for w 1 and 2, +2 for w 3
            // and 4, matching the kind numbering above.
            for(int w=1;w<=4;w++) pivots[w]=filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(new Vector3((w%2==0?1:-1)*1.44284f,1,w>2?2f:-2f)));
            try{for(int part=0;part<7;part++){
                var copy=UnityEngine.Object.Instantiate(mesh);parts[part]=copy;copy.name="LoxWagon_"+(part==0?"Body":"Wheel"+part);
                // Every copy keeps all vertices; parts 0, 5 and 6 have a zero pivot.
                var newV=raw.Select(p=>p-pivots[part]).ToArray();
                if(part==5) for(int i=0;i<newV.Length;i++){
                    Vector3 oldPos=v[i];
                    // Smoothstep weight: 0 at z = -2.55, 1 from z = -4.15 on; at z = -3.35 f =
                    // 0.5, pushing x outward by about 0.567.
                    float f=Mathf.InverseLerp(-2.55f,-4.15f,oldPos.z);f=f*f*(3-2*f);
                    oldPos.x+=Mathf.Sign(oldPos.x)*1.1330464f*f;
                    newV[i]=filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(oldPos));
                }
                copy.vertices=newV;
                bool any=false;Bounds bb=default;
                for(int sm=0;sm<tris.Length;sm++){var selected=new List<int>();
                    // A triangle takes the kind of its first corner, which shares a root with the
                    // other two.
                    for(int tri=0;tri<tris[sm].Length;tri+=3){kind.TryGetValue(Find(parent,tris[sm][tri]),out int k); if(k==part){for(int c=0;c<3;c++){int oldIndex=tris[sm][tri+c];selected.Add(oldIndex);if(!any){bb=new Bounds(newV[oldIndex],Vector3.zero);any=true;}else bb.Encapsulate(newV[oldIndex]);}}}
                    copy.SetTriangles(selected.ToArray(),sm,false);}
                // An empty part reaches the catch below, which destroys every copy made so far and
                // rethrows.
                if(!any) throw new Exception("Empty visual mesh part.");
                copy.bounds=bb;
                if (part>=1 && part<=4) WidenWheel(copy, pivots[part], v, parent, bounds, wagon.transform, filter.transform);
                if(part==5){copy.RecalculateNormals();copy.RecalculateTangents();}
            }}catch{foreach(var pm in parts)if(pm!=null)UnityEngine.Object.Destroy(pm);throw;}
            var wheels=new Transform[4];
            // Placing each wheel at its pivot puts its pivot-relative vertices back where they
            // were; submesh order matches, so the original materials apply.
            for(int w=1;w<=4;w++){GameObject go=new GameObject("VisualWheel"+w);go.transform.SetParent(filter.transform,false);go.transform.localPosition=pivots[w];go.AddComponent<MeshFilter>().sharedMesh=parts[w];go.AddComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials;wheels[w-1]=go.transform;}
            var axles=new Transform[2];
            for(int part=5;part<=6;part++){GameObject go=new GameObject(part==5?"VisualShafts":"VisualFrontAxle");go.transform.SetParent(filter.transform,false);go.AddComponent<MeshFilter>().sharedMesh=parts[part];go.AddComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials;axles[part-5]=go.transform;}
            filter.sharedMesh = parts[0];
            var visualMotion = wagon.AddComponent<VisualWheelRotation>();
            visualMotion.Wheels = wheels;
            visualMotion.Shafts = axles[0];
            visualMotion.FrontAxle = axles[1];
            Vector3 worldRight = wagon.transform.right;
            // Wagon right expressed in filter-local space, the axis the wheels rotate around.
            Vector3 axis = filter.transform.InverseTransformDirection(worldRight);
            visualMotion.LocalAxis = axis.normalized;
            HaldorWagonPlugin.Log.LogDebug("Separated four visual wheels: 2.2x rim width, 1.5x spoke section, native materials; hubs, axles and wheel centers unchanged.");
        }
    }
}
