/*
 * Builds the star sky. SkyV7N1StarData makes a deterministic list of bright stars on the CPU from
 * the recipe seeds, and SkyV7N1Stars uploads that list with a color table and draws it into cube
 * faces. Every random draw hashes a star id with a stream index, so the same recipe always yields
 * the same stars. Colors come from a 1024-entry table over log temperature, built once and shared.
 * Drawing runs in portions: the first call draws the bright stars, and each later call draws up to
 * 16384 faint stars. The faint stars get the seeds, band normal and hot fraction as shader
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7N1StarData {
        static readonly Lazy<IReadOnlyList<float>> SharedColorLut = new(BuildColorLut);
        public readonly float[] Bright;
        public readonly uint[] BrightIds;
        public readonly IReadOnlyList<float> ColorLut;
        public readonly int FaintCount;
        readonly SkyV7UnityParams.RecipeData recipe;
        /// <summary>
        /// Lo and Hi equal ln 2600 and ln 30000, the same temperature clamp and shader range
        /// (uLnLo, uLnHi) used below.
        /// </summary>
        const double Lo = 7.8632667240095735;
        const double Hi = 10.308952660644293;
        public static IReadOnlyList<float> ColorLutValues => SharedColorLut.Value;
        /// <summary>
        /// Splits floor(3.5e6·density) stars into faint and bright by a fixed fraction of about
        /// 0.99543. Density 1 gives about 3,484,000 faint stars, leaving about 16,000 for the
        /// bright list.
        /// </summary>
        public static int FaintCountForDensity(double density) => (int)Math.Floor((int)Math.Floor(3.5e6 * density)
            * (Math.Pow(10, 2 * 2.79) - Math.Pow(10, 2 * 1.62))
            / (Math.Pow(10, 2 * 2.79) - Math.Pow(10, -.18)) + .5);
        /// <summary>
        /// Entry i holds the color at temperature exp(Lo + (Hi−Lo)·i/1023), so entries are evenly
        /// spaced in log temperature, with alpha 1. Lazy builds the table once for all users.
        /// </summary>
        static IReadOnlyList<float> BuildColorLut() {
            using var _ = SkyV7CpuProfile.Begin("SkyV7.CPU.ColorLutCold");
            float[] lut = new float[1024 * 4];
            for (int i = 0; i < 1024; i++) {
                double[] c = Color(Math.Exp(Lo + (Hi - Lo)*i/1023));
                for (int k = 0; k < 3; k++) lut[4*i+k] = (float)c[k];
                lut[4*i+3] = 1;
            }
            return Array.AsReadOnly(lut);
        }
        readonly List<float> list = new List<float>();
        readonly List<uint> ids = new List<uint>();
        public SkyV7N1StarData(SkyV7UnityParams.RecipeData recipe) {
            this.recipe = recipe;
            ColorLut = SharedColorLut.Value;
            using var _ = SkyV7CpuProfile.Begin("SkyV7.CPU.BrightList");
            int density = (int)Math.Floor(3.5e6*recipe.starField.density);
            FaintCount = FaintCountForDensity(recipe.starField.density);
            // Field stars take ids counting up from 2^30; every one of their random draws derives
            // from that id.
            for (uint j = 0; j < density - FaintCount; j++) {
                uint id = (uint)1073741824 + j;
                // A uniform z in [-1,1] with a uniform angle gives directions uniform over the
                // sphere.
                double z = 1 - 2*Random(id,0), r = Math.Sqrt(Math.Max(0, 1-z*z));
                double ph = 2*Math.PI*Random(id,1);
                double[] d = { r*Math.Cos(ph), r*Math.Sin(ph), z };
                double[] g = Transform(d,false);
                double dotN = g[0]*recipe.bandNormal[0]+g[1]*recipe.bandNormal[1]+g[2]*recipe.bandNormal[2];
                // The keep chance is 1 on the band plane (dotN 0) and falls toward 0.35 away from
                // it. Random stays below 1, so a star exactly on the plane is always kept.
                if (Random(id,2) >= .35+.65*Math.Exp(-dotN*dotN/.0512)) continue;
                // Box–Muller on streams 4 and 5 gives a log-normal around 5600 with sigma 0.28 in
                // ln T; the 1e-7 floor keeps the log finite.
                double temperature = Math.Exp(Math.Log(5600) + .28*Math.Sqrt(-2*Math.Log(Math.Max(Random(id,4),1e-7))) * Math.Cos(2*Math.PI*Random(id,5)));
                // A hotFraction share of stars is redrawn log-uniform between 9000 and 26000.
                if (Random(id,6) < recipe.starField.hotFraction) {
                    temperature = Math.Exp(Math.Log(9000) + Random(id,7)*(Math.Log(26000)-Math.Log(9000)));
                }
                // The pushed direction is d before cubeToWorld; the world-space g only decides the
                // band cut. 15% of field stars are flagged foreground.
                Push(d, Magnitude(Random(id,3), -.5, 9, .36), Math.Min(Math.Max(temperature,2600),30000), Random(id, 8) < .15, id);
            }
            if (recipe.front != null) {
                // One main group of 2200 stars, then 450 per source, each source's id block offset
                // by 0x10000.
                Cluster(recipe.front.cluster, 2200, 1.3, 0, 11, 0);
                for (int cluster = 0; cluster < recipe.front.sources.Length; cluster++) {
                    Cluster(recipe.front.sources[cluster].pos, 450, .4, 1.5, 11.5, cluster + 1);
                }
            }
            // The staging lists are copied out and cleared, so the instance keeps only the arrays.
            Bright = list.ToArray();
            list.Clear();
            BrightIds = ids.ToArray();
            ids.Clear();
        }
        public static uint Hash(uint x) {
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            return x ^ (x >> 16);
        }
        /// <summary>
        /// Returns a value in [0,1): the top 24 hash bits divided by 2^24. k picks a separate
        /// stream per star, so adding a draw with a new k leaves the existing draws unchanged.
        /// </summary>
        double Random(uint id, uint k) => (Hash(Hash(Hash(id ^ recipe.starField.seedLo) + k * 0x9e3779b9) ^ recipe.starField.seedHi) >> 8) / 16777216.0;
        /// <summary>
        /// Samples m so that 10^(alpha·m) is uniform between its ends: u 0 gives min and u 1 gives
        /// max. With alpha .36 over −0.5..9, u 0.5 gives log10((10^-0.18 + 10^3.24)/2)/0.36 ≈ 8.16.
        /// </summary>
        static double Magnitude(double u, double min, double max, double alpha) => Math.Log10(Math.Pow(10, alpha*min) + u * (Math.Pow(10, alpha*max) - Math.Pow(10, alpha*min))) / alpha;
        /// <summary>
        /// cubeToWorld is a row-major 3x3 matrix. The transpose flag applies its transpose instead,
        /// which for an orthonormal matrix maps world directions back to the cube frame.
        /// </summary>
        double[] Transform(double[] d, bool transpose) {
            float[] t = recipe.cubeToWorld;
            double[] world = new double[3];
            for (int row = 0; row < 3; row++) {
                for (int column = 0; column < 3; column++) {
                    world[row] += t[transpose ? column*3+row : row*3+column]*d[column];
                }
            }
            return world;
        }
        /// <summary>
        /// Builds a frame around pos: right is horizontal and up is forward × right. The angle
        /// follows radians/sqrt(u^(-2/3)−1), capped at 8·radians. For example, u 0.125 gives about
        /// 0.577·radians, while u near 1 hits the cap.
        /// </summary>
        void Cluster(float[] pos, int count, double degrees, double min, double max, int cluster) {
            double length = Math.Sqrt((double)pos[0]*pos[0]+(double)pos[1]*pos[1]+(double)pos[2]*pos[2]);
            double[] forward = { pos[0]/length, pos[1]/length, pos[2]/length };
            double xzLength = Math.Sqrt(forward[2]*forward[2]+forward[0]*forward[0]);
            double[] right = { forward[2]/xzLength, 0, -forward[0]/xzLength };
            double[] up = { forward[1]*right[2], forward[2]*right[0]-forward[0]*right[2], -forward[1]*right[0] };
            double radians = degrees*Math.PI/180;
            for (uint j = 0; j < count; j++) {
                uint id = (uint)0x70000000 + (uint)cluster*0x10000 + j;
                double u = Math.Min(Math.Max(Random(id,0),1e-4),1);
                double theta = Math.Min(Math.Max(radians/Math.Sqrt(Math.Pow(u,-2.0/3)-1+1e-6),0),8*radians);
                double phi = 2*Math.PI*Random(id,1);
                double along = Math.Cos(phi)*theta, around = Math.Sin(phi)*theta;
                double[] d = new double[3];
                double length2 = 0;
                for (int i = 0; i < 3; i++) {
                    // Offsets forward within its tangent plane, then renormalizes onto the unit
                    // sphere.
                    d[i] = forward[i]+along*right[i]+around*up[i];
                    length2 += d[i]*d[i];
                }
                length2 = Math.Sqrt(length2);
                for (int i = 0; i < 3; i++) d[i] /= length2;
                double temperature = Math.Exp(Math.Log(9000)+Random(id,3)*(Math.Log(30000)-Math.Log(9000)));
                // Cluster stars are log-uniform from 9000 to 30000 and 80% foreground. Their
                // direction is mapped with the transposed matrix into the frame that field stars
                // are stored in.
                Push(Transform(d,true), Magnitude(Random(id,2),min,max,.3), temperature, Random(id,4) < .8, id);
            }
        }
        /// <summary>
        /// Appends one 8-float record: direction, color × luminance, magnitude and foreground flag.
        /// Luminance is 360·10^(−0.4 m), so m 0 gives 360 and each 2.5 magnitudes divides it by 10.
        /// </summary>
        void Push(double[] d, double magnitude, double temperature, bool foreground, uint id) {
            ids.Add(id);
            double position = Math.Min(Math.Max((Math.Log(temperature)-Lo)/(Hi-Lo),0),1)*1023;
            // index is capped at 1022 so that after stays in the table; at ln T = Hi, position
            // 1023 gives index 1022 with weight 1, which is the last entry.
            int index = Math.Min((int)Math.Floor(position), 1022), after = index + 1;
            double a = position - index;
            double luminance = 120 * Math.Pow(10, -.4*magnitude) * 3;
            for (int k = 0; k < 3; k++) list.Add((float)d[k]);
            for (int k = 0; k < 3; k++) list.Add((float)((ColorLut[index*4+k]+(ColorLut[after*4+k]-ColorLut[index*4+k])*a)*luminance));
            list.Add((float)magnitude);
            list.Add(foreground ? 1 : 0);
        }
        static double Gaussian(double l, double mu, double s1, double s2) => Math.Exp(-.5 * Math.Pow((l-mu)/(l < mu ? s1 : s2), 2));
        /// <summary>
        /// Sums radiance times piecewise-Gaussian X, Y and Z curves at 81 wavelengths from 380 to
        /// 780 nm in 5 nm steps. It then converts to linear sRGB, clamps negatives, scales to luma
        /// 1 and keeps 85% of each channel's distance from luma.
        /// </summary>
        static double[] Color(double temperature) {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i <= 80; i++) {
                double wave = 380+5*i, meters = wave*1e-9;
                double radiance = 1/(Math.Pow(meters,5) * (Math.Exp(.014388/(meters*temperature)) - 1));
                x += radiance*(1.056*Gaussian(wave,599.8,37.9,31)+.362*Gaussian(wave,442,16,26.7)-.065*Gaussian(wave,501.1,20.4,26.2));
                y += radiance*(.821*Gaussian(wave,568.8,46.9,40.5)+.286*Gaussian(wave,530.9,16.3,31.1));
                z += radiance*(1.217*Gaussian(wave,437,11.8,36)+.681*Gaussian(wave,459,26,13.8));
            }
            double[] rgb = { Math.Max((3.2406*x-1.5372*y-.4986*z)/y,0), Math.Max((-.9689*x+1.8758*y+.0415*z)/y,0), Math.Max((.0557*x-.204*y+1.057*z)/y,0) };
            double luma = .2126*rgb[0]+.7152*rgb[1]+.0722*rgb[2];
            for (int k = 0; k < 3; k++) rgb[k] /= luma;
            luma = .2126*rgb[0]+.7152*rgb[1]+.0722*rgb[2];
            for (int k = 0; k < 3; k++) rgb[k] = luma + (rgb[k]-luma)*.85;
            return rgb;
        }
    }

    internal sealed class SkyV7N1Stars : IDisposable {
        /// <summary>
        /// Per face index in CubemapFace order (+X, −X, +Y, −Y, +Z, −Z): the face axis and its u
        /// and v directions, sent as uAx, uU and uV.
        /// </summary>
        static readonly Vector3[] Axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        static readonly Vector3[] Us = { Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left };
        static readonly Vector3[] Vs = { Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down };
        Material material;
        ComputeBuffer bright;
        Texture2D lut;
        readonly int brightCount;
        readonly int faintCount;
        readonly bool screenStars;
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public long KnownBytes { get; private set; }
        public int ResourceCount => (bright == null ? 0 : 1) + (lut == null ? 0 : 1);
        public SkyV7N1Stars(SkyV7UnityParams.RecipeData recipe, string shaderName = "Hidden/ALRALOR/SkyV7/N1Stars", bool screenStars = false
        ) {
            this.screenStars = screenStars;
            try {
                Shader shader = Shader.Find(shaderName);
                if (shader == null || !shader.isSupported) throw new NotSupportedException("Шейдер звёзд N1 недоступен");
                material = new Material(shader);
                SkyV7N1StarData data = screenStars ? null : new SkyV7N1StarData(recipe);
                IReadOnlyList<float> lutValues = SkyV7N1StarData.ColorLutValues;
                brightCount = data == null ? 0 : data.Bright.Length / 8;
                faintCount = SkyV7N1StarData.FaintCountForDensity(recipe.starField.density);
                // Counts 32-byte bright records, at least one to match the buffer, plus 4 bytes
                // per table float, which is 16384 bytes for the 4096 floats.
                KnownBytes = (screenStars ? 0 : Math.Max(1, brightCount)*32L) + lutValues.Count*4L;
                // ComputeBuffer needs a count above zero, so an empty list still gets one element.
                if (!screenStars) bright = new ComputeBuffer(Math.Max(1, brightCount),32);
                // Each 8-float record maps onto StarRecord, whose eight sequential floats match
                // the 32-byte stride. The array is empty for screenStars, so the null data is
                // never read.
                StarRecord[] starData = new StarRecord[brightCount];
                for (int i = 0; i < brightCount; i++) {
                    int j = i*8;
                    starData[i] = new StarRecord {
                        direction=new Vector3(data.Bright[j],data.Bright[j+1],data.Bright[j+2]),
                        color=new Vector3(data.Bright[j+3],data.Bright[j+4],data.Bright[j+5]),
                        magnitude=data.Bright[j+6], foreground=data.Bright[j+7]
                    };
                }
                if (starData.Length != 0) bright.SetData(starData);
                lut = new Texture2D(1024,1,UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat,
                    UnityEngine.Experimental.Rendering.TextureCreationFlags.None) { filterMode=FilterMode.Point };
                float[] lutData = new float[lutValues.Count]; for (int i = 0; i < lutData.Length; i++) lutData[i] = lutValues[i];
                // Apply with makeNoLongerReadable drops the CPU copy after upload.
                lut.SetPixelData(lutData,0); lut.Apply(false,true);
                if (bright != null) properties.SetBuffer("uBright",bright);
                properties.SetTexture("uLut",lut);
                // The uint seeds are cast to int to fit SetInteger.
                properties.SetInteger("uSeedLo",(int)recipe.starField.seedLo);
                properties.SetInteger("uSeedHi",(int)recipe.starField.seedHi);
                properties.SetFloat("uHot",(float)recipe.starField.hotFraction);
                properties.SetFloat("uLnLo",(float)Math.Log(2600));
                properties.SetFloat("uLnHi",(float)Math.Log(30000));
                Matrix4x4 transform = Matrix4x4.identity;
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) transform[i,j] = recipe.cubeToWorld[i*3+j];
                properties.SetMatrix("uCubeToWorld",transform);
                properties.SetVector("uBandNormal",new Vector4(recipe.bandNormal[0],recipe.bandNormal[1],recipe.bandNormal[2],0));
                double kernelSum = 0;
                // Sum of 5x5 Gaussian weights with sigma 0.4, sent as uKernelSum.
                for (int j = -2; j <= 2; j++) for (int i = -2; i <= 2; i++) kernelSum += Math.Exp(-(i*i+j*j)/(2*.4*.4));
                properties.SetFloat("uKernelSum",(float)kernelSum);
            } catch { Dispose(); throw; }
        }
        [StructLayout(LayoutKind.Sequential)] struct StarRecord {
            public Vector3 direction;
            public Vector3 color;
            public float magnitude;
            public float foreground;
        }
        /// <summary>
        /// At cursor 0 the bright pass runs and cursor moves to 1; for screenStars the draw is
        /// skipped but the step still counts. After that, cursor−1 is the next faint index, and
        /// each call draws up to 16384 stars, returning true once cursor passes faintCount.
        /// Example: faintCount 40000 takes calls at cursor 0, 1, 16385 and 32769, the last drawing
        /// 7232 and ending at 40001. With faintCount 0, the first call already returns true.
        /// </summary>
        public bool Draw(CommandBuffer commands,RenderTexture cube,RenderTexture attenuation,int face,int size,ref int cursor) {
            properties.SetVector("uAx",Axes[face]); properties.SetVector("uU",Us[face]); properties.SetVector("uV",Vs[face]);
            properties.SetFloat("uSize",size);
            properties.SetFloat("uNorm0",(float)Math.Pow(2*Math.Tan(30*Math.PI/180)/1080*size/2,2));
            properties.SetTexture("uAtt",attenuation);
            properties.SetFloat("uAttSize",attenuation.width);
            commands.SetRenderTarget(cube,0,(CubemapFace)face);
            commands.SetViewport(new Rect(0,0,size,size));
            commands.BeginSample("SkyV7.STAR_DRAW");
            if (cursor == 0) {
                if (!screenStars) commands.DrawProcedural(Matrix4x4.identity,material,0,MeshTopology.Triangles,6,brightCount,properties);
                cursor = 1;
            } else {
                int filter=cursor-1;
                int count=Math.Min(16384,faintCount-filter);
                properties.SetInteger("uBase",filter);
                commands.DrawProcedural(Matrix4x4.identity,material,1,MeshTopology.Triangles,6,count,properties);
                cursor=cursor+count;
            }
            commands.EndSample("SkyV7.STAR_DRAW");
            return cursor > faintCount;
        }
        /// <summary>
        /// Counts calls still needed: 1 at cursor 0, otherwise the remaining faint stars rounded up
        /// to blocks of 16384. Cursor 16385 with faintCount 40000 gives 2.
        /// </summary>
        public int RemainingPortions(int cursor) => cursor == 0 ? 1 : (faintCount-(cursor-1)+16383)/16384;
        /// <summary>
        /// Issues a single instance of the given pass into +X with base 0. Pass 0 is skipped for
        /// screenStars because no bright buffer is bound.
        /// </summary>
        public void Prewarm(CommandBuffer commands,RenderTexture cube,RenderTexture attenuation,int pass) {
            if (screenStars && pass == 0) return;
            properties.SetVector("uAx",Axes[0]); properties.SetVector("uU",Us[0]); properties.SetVector("uV",Vs[0]);
            properties.SetFloat("uSize",cube.width); properties.SetFloat("uNorm0",1); properties.SetInteger("uBase",0);
            properties.SetTexture("uAtt",attenuation);
            properties.SetFloat("uAttSize",attenuation.width);
            commands.SetRenderTarget(cube,0,CubemapFace.PositiveX); commands.SetViewport(new Rect(0,0,cube.width,cube.width));
            commands.DrawProcedural(Matrix4x4.identity,material,pass,MeshTopology.Triangles,6,1,properties);
        }
        public void Dispose() {
            bright?.Release();
            bright = null;
            // Outside play mode Unity does not allow Destroy, so DestroyImmediate is used there.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(lut); UnityEngine.Object.Destroy(material); }
            else { UnityEngine.Object.DestroyImmediate(lut); UnityEngine.Object.DestroyImmediate(material); }
            lut = null; material = null;
        }
    }
}
