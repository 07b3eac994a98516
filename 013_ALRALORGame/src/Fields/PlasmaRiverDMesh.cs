/*
 * Builds two procedural, unsaved meshes for a river ring. BuildShell makes a vertically flattened
 * torus around the y axis as a 512 by 32 vertex grid. BuildGlow makes one eight-corner box for
 * each of 64 angular wedges around the ring's mid radius. It stores each wedge's boundary
 * directions in a second UV channel.
 */
using UnityEngine;
namespace ALRALOR.Game.Fields
{
    public static class PlasmaRiverDMesh
    {
        public static Mesh BuildShell(float major, float halfWidth)
        {
            const int a=512,s=32;
            // The seam row and column are duplicated so u and v each reach 1: 513 × 33 = 16929
            // vertices.
            var vertices=new Vector3[(a+1)*(s+1)];
            var normals=new Vector3[vertices.Length];
            var uvs=new Vector2[vertices.Length];
            var triangles=new int[a*s*6];
            float height=halfWidth*2f;
            for(int i=0;i<=a;i++)for(int j=0;j<=s;j++)
            {
                float t=i*Mathf.PI*2f/a,p=j*Mathf.PI*2f/s;
                float ct=Mathf.Cos(t),st=Mathf.Sin(t),sp=Mathf.Sin(p);
                float radius=major+halfWidth*Mathf.Cos(p);
                int index=i*(s+1)+j;
                vertices[index]=new Vector3(ct*radius,
                    sp*height*(sp>0?.32f:.28f),st*radius);
                // Normals follow the round tube and ignore the vertical flattening.
                normals[index]=new Vector3(ct*Mathf.Cos(p),sp,st*Mathf.Cos(p));
                uvs[index]=new Vector2(i/(float)a,j/(float)s);
                // The last row and column only close the quads of the previous ones. q indexes
                // quads packed a·s, so it skips them.
                if(i==a||j==s)continue;
                int q=(i*s+j)*6;
                triangles[q]=index;triangles[q+1]=index+s+1;triangles[q+2]=index+1;
                triangles[q+3]=index+1;triangles[q+4]=index+s+1;triangles[q+5]=index+s+2;
            }
            var mesh=new Mesh{name="D / one gas shell",hideFlags=HideFlags.DontSave};
            mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uvs;mesh.triangles=triangles;
            // Centred at 0.22·halfWidth and 1.6·halfWidth tall, the bounds span -0.58 to 1.02,
            // covering the shell's -0.56 to 0.64.
            mesh.bounds=new Bounds(Vector3.up*height*.11f,
                new Vector3((major+halfWidth)*2f,height*.8f,(major+halfWidth)*2f));
            return mesh;
        }
        public static Mesh BuildGlow(PlasmaRiverVisualGeometry geometry)
        {
            const int cells=64;
            float radius=(float)((geometry.InnerRadiusM+geometry.OuterRadiusM)*.5);
            // The half extent is 1.5 times the full river width, both radially and vertically.
            float halfRadial=(float)(geometry.OuterRadiusM-geometry.InnerRadiusM)*1.5f;
            float halfAngle=Mathf.PI*2f/cells*.5f;
            var vertices=new Vector3[cells*8];
            var uvs=new Vector2[vertices.Length];
            var tangents=new Vector4[vertices.Length];
            var triangles=new int[cells*36];
            var tangent=new Vector2[cells];
            for(int i=0;i<cells;i++)
            {
                float angle=i*Mathf.PI*2f/cells;
                tangent[i]=new Vector2(-Mathf.Sin(angle),Mathf.Cos(angle));
            }
            int[] pattern={0,2,1,0,3,2,4,5,6,4,6,7,1,2,6,1,6,5,0,4,7,0,7,3,3,7,6,3,6,2,0,1,5,0,5,4};
            for(int i=0;i<cells;i++)
            {
                float theta=(i+.5f)*Mathf.PI*2f/cells;
                float c=Mathf.Cos(theta),s=Mathf.Sin(theta);
                // The same box as Integral's wedge: half the chord at the outer radius, with the
                // inner face pulled in along the centre direction.
                float wideR=(radius+halfRadial)*Mathf.Sin(halfAngle);
                float narrowZ=(radius-halfRadial)*Mathf.Cos(halfAngle);
                var currentTangent=tangent[i];
                var nextTangent=-tangent[(i+1)%cells];
                for(int j=0;j<8;j++)
                {
                    // j below 4 lies on the inner face and j of 4 or more on the outer face. The
                    // outer flag picks the +tangent side, and top picks +y.
                    bool outer=j==1||j==2||j==5||j==6;bool top=j==2||j==3||j==6||j==7;
                    float wide=outer?wideR:-wideR;
                    float z=top?halfRadial:-halfRadial;
                    float ring=j>=4?radius+halfRadial:narrowZ;
                    int index=i*8+j;
                    vertices[index]=new Vector3(c*ring-s*wide,z,s*ring+c*wide);
                    uvs[index]=new Vector2(c,s);
                    // UV1 packs the tangent at the wedge's start angle and the negated tangent at
                    // its end angle. These are the xz normals Integral passes to Plane for a and
                    // b.
                    tangents[index]=new Vector4(currentTangent.x,currentTangent.y,nextTangent.x,nextTangent.y);
                }
                for(int k=0;k<pattern.Length;k+=3)
                {
                    triangles[i*36+k]=i*8+pattern[k];
                    // Swapping the second and third entries reverses the winding listed in
                    // pattern.
                    triangles[i*36+k+1]=i*8+pattern[k+2];
                    triangles[i*36+k+2]=i*8+pattern[k+1];
                }
            }
            var mesh=new Mesh{name="RiverD_SoftGlowProxy",hideFlags=HideFlags.DontSave};
            // No explicit bounds are set, so they are recalculated from the vertices.
            mesh.vertices=vertices;mesh.uv=uvs;mesh.SetUVs(1,tangents);mesh.triangles=triangles;mesh.RecalculateBounds();
            return mesh;
        }
    }
}
