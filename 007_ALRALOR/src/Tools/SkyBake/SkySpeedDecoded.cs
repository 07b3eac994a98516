/*
 * Loads decoded speed-pack cases from disk and works out, for each delivered face, which sky-cube
 * face and which of eight flip/transpose transforms it matches. It then decodes the faces into the
 * sky frame and hands them to SkySpeedPackCheck. Run drives the flow: List and Load read and
 * validate each decoded.json. A per-case callback then either takes a fixed transform or calls
 * DetectOrientation, which compares small averaged thumbnails, and DecodeUnityFace fills one
 * destination array per sky face. Decoding runs in horizontal strips sized by StripRows, so only
 * one strip of every plane is resampled and decoded at a time. The face map found during decoding
 * is kept in a captured variable that WriteInfo reports afterwards.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Reads decoded speed-pack cases (<c>decoded.json</c> plus one EXR file per plane and face), detects how
/// their faces are oriented against the sky cube and decodes them for the pack check.
/// </summary>
public static class SkySpeedDecoded
{
    /// <summary>
    /// Must equal the "format" property of decoded.json exactly; Load rejects any other value.
    /// </summary>
    public const string Format = "u2.sky.speed-pack-decoded.v1";

    /// <summary>
    /// Used three ways: as the largest thumbnail side in DetectOrientation, as the cap n/ThumbSize
    /// on strip height in StripRows, and times four as the 64-row slab height in ForEachChunk.
    /// </summary>
    const int ThumbSize = 16;

    /// <summary>
    /// One case — a directory carrying <c>decoded.json</c> — or every case found directly below the directory.
    /// </summary>
    public static IReadOnlyList<SkyDecodedCase> List(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Decoded root not found: " + root);
        // A root that itself holds decoded.json is one case, and its subdirectories are then not
        // scanned.
        if (File.Exists(Path.Combine(root, "decoded.json"))) return [Load(root)];
        var dirs = Directory.GetDirectories(root);
        // Ordinal sorting makes the case order independent of file system enumeration order and of
        // culture.
        Array.Sort(dirs, StringComparer.Ordinal);
        var cases = new List<SkyDecodedCase>();
        // Only direct children are examined; directories without decoded.json are skipped silently
        // and deeper levels are never searched.
        foreach (var d in dirs) if (File.Exists(Path.Combine(d, "decoded.json"))) cases.Add(Load(d));
        if (cases.Count == 0)
            throw new InvalidDataException("No decoded.json under " + root + ".");
        return cases;
    }

    /// <summary>
    /// Any required property missing from decoded.json makes GetProperty throw; the plane list must
    /// also agree with what the variant and layout describe.
    /// </summary>
    public static SkyDecodedCase Load(string dir)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "decoded.json")));
        // The root is cloned because the using declaration disposes the JsonDocument when Load
        // returns; the clone, and the plane elements taken from it, stay valid inside the returned
        // case.
        var info = doc.RootElement.Clone();
        if (info.GetProperty("format").GetString() != Format)
            throw new InvalidDataException(dir + ": decoded.json format must be " + Format + ".");

        var variant = SkySpeedPack.ParseVariant(info.GetProperty("variant").GetString());
        var layout = SkySpeedPack.ParseLayout(info.TryGetProperty("planeLayout", out var layoutEl)
            ? layoutEl.GetString()
            : null);

        // The plane list the variant and layout demand; the planes in decoded.json are checked
        // against it by position below.
        var expected = BraraRoPacking.Describe(variant, layout);
        var planes = new List<SkyDecodedPlane>();
        foreach (var p in info.GetProperty("planes").EnumerateArray())
        {
            var faces = new List<string>();
            foreach (var f in p.GetProperty("faces").EnumerateArray()) faces.Add(f.GetString()!);
            // Each plane must name exactly six face files, indexed later by the delivered face
            // number 0..5.
            if (faces.Count != 6) throw new InvalidDataException(dir + ": every plane needs 6 face files.");
            // The plane's own JSON element is kept so WriteInfo can copy its other properties back
            // out.
            planes.Add(new SkyDecodedPlane(
                p.GetProperty("file").GetString()!, p.GetProperty("channels").GetInt32(),
                p.GetProperty("divisor").GetInt32(), p.GetProperty("decodedFaceSize").GetInt32(),
                [.. faces], p));
        }

        if (planes.Count != expected.Count)
            throw new InvalidDataException($"{dir}: {variant} {layout} has {expected.Count} planes, decoded.json lists {planes.Count}.");
        // Planes are matched by index, so decoded.json must list them in the order Describe
        // returns; only channel count and divisor are compared here, and face sizes are checked
        // when files are read.
        for (var i = 0; i < expected.Count; i++)
            if (planes[i].Channels != expected[i].Channels || planes[i].Divisor != expected[i].Divisor)
                throw new InvalidDataException($"{dir}: plane {i} differs from {variant} {layout} (channels/divisor).");

        return new SkyDecodedCase(dir, info.GetProperty("caseId").GetString()!, info.GetProperty("sectorKey").GetString()!,
            variant, layout, info.GetProperty("faceSize").GetInt32(), planes, info);
    }

    #region Orientation

    /// <summary>t = transposeAxis + 2*flipX + 4*flipY (0..7), applied to a size×size plane.</summary>
    public static float[] Transform(float[] img, int s, int ch, int t, bool inverse)
    {
        if (t is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(t));
        // The result has the input's length. With inverse false, output texel (x,y) reads the
        // input at the transposed-then-flipped position; with inverse true the same pair is
        // written the other way, undoing that. For t = 3 and s = 4, output (0,0) comes from input
        // row 0, column 3.
        var r = new float[img.Length];
        for (var y = 0; y < s; y++)
        for (var x = 0; x < s; x++)
        {
            // flipX and flipY are applied after the transpose.
            int tx = (t & 1) != 0 ? y : x, ty = (t & 1) != 0 ? x : y;
            int fx = (t & 2) != 0 ? s - 1 - tx : tx;
            int ftY = (t & 4) != 0 ? s - 1 - ty : ty;
            // This forward mapping is the one ReadFace, TransformThumb and ReadRowsOriented also
            // apply for the same t.
            int from = (y * s + x) * ch, to = (ftY * s + fx) * ch;
            for (var c = 0; c < ch; c++)
                if (inverse) r[to + c] = img[from + c];
                else r[from + c] = img[to + c];
        }
        return r;
    }

    public static string TransformName(int t)
    {
        var names = new List<string>();
        if ((t & 1) != 0) names.Add("transpose");
        if ((t & 2) != 0) names.Add("flipX");
        if ((t & 4) != 0) names.Add("flipY");
        // Bits are named in order, so t = 6 gives "flipX+flipY" and t = 0 gives "identity"; bits
        // above the third are ignored.
        return names.Count == 0 ? "identity" : string.Join("+", names);
    }
    #endregion

    #region Reconstruction

    /// <summary>
    /// Bilinear resample of an s×s plane up to n×n (s must not exceed n).
    /// </summary>
    public static float[] Resample(float[] low, int s, int ch, int n)
    {
        // When no stretching is needed the input array itself is returned, not a copy.
        if (s == n) return low;
        // At least two source rows and columns are needed because every output texel blends a 2×2
        // block of taps.
        if (s < 2 || s > n) throw new ArgumentOutOfRangeException(nameof(s), $"Plane {s} cannot be stretched to {n}.");
        var r = new float[n * n * ch];
        for (var y = 0; y < n; y++)
        {
            // Pixel centres are aligned: output centre y+0.5 maps to source coordinate
            // (y+0.5)·s/n, and 0.5 is subtracted to index the upper tap. For s = 2 and n = 4 the
            // rows give fy = -0.25, 0.25, 0.75 and 1.25.
            var fy = (y + 0.5) * s / n - 0.5;
            // Clamping y0 to s-2 keeps y0+1 inside the plane, and clamping the weight to 0..1
            // makes the edges repeat the border row: fy = -0.25 reads row 0 only, and fy = 1.25
            // (y0 clamped to 0, weight clamped to 1) reads row 1 only.
            var y0 = Math.Clamp((int)Math.Floor(fy), 0, s - 2);
            var wy = Math.Clamp(fy - y0, 0.0, 1.0);
            for (var x = 0; x < n; x++)
            {
                var fx = (x + 0.5) * s / n - 0.5;
                var x0 = Math.Clamp((int)Math.Floor(fx), 0, s - 2);
                var wx = Math.Clamp(fx - x0, 0.0, 1.0);
                for (var c = 0; c < ch; c++)
                {
                    var a = low[(y0 * s + x0) * ch + c];
                    var b = low[(y0 * s + x0 + 1) * ch + c];
                    var d = low[((y0 + 1) * s + x0) * ch + c];
                    var e = low[((y0 + 1) * s + x0 + 1) * ch + c];
                    r[(y * n + x) * ch + c] = (float)(((a * (1 - wx) + b * wx) * (1 - wy) + (d * (1 - wx) + e * wx) * wy));
                }
            }
        }
        return r;
    }

    /// <summary>
    /// Decodes an n×n face (12 floats per texel) from the packed planes; see <see cref="DecodeInto"/>.
    /// </summary>
    public static float[] DecodeAtFullResolution(IReadOnlyList<float[]> planes, IReadOnlyList<int> sizes,
        int n, BraraRoPackingVariant v, BraraRoPlaneLayout layout)
    {
        // Twelve floats per texel, the stride DecodeInto uses when copying decoded strips into it.
        var full = new float[n * n * 12];
        DecodeInto(planes, sizes, n, v, layout, full);
        return full;
    }

    /// <summary>
    /// Resamples every plane to n and decodes the face into <paramref name="dst"/> in strips of
    /// <see cref="StripRows"/> rows.
    /// </summary>
    public static void DecodeInto(IReadOnlyList<float[]> planes, IReadOnlyList<int> sizes,
        int n, BraraRoPackingVariant v, BraraRoPlaneLayout layout, float[] dst)
    {
        var expected = BraraRoPacking.Describe(v, layout);
        var lo = new float[planes.Count][];
        // Every plane is brought up to n first, so smaller planes line up texel for texel with
        // full-size ones before decoding.
        for (var p = 0; p < planes.Count; p++) lo[p] = Resample(planes[p], sizes[p], expected[p].Channels, n);

        // Once resampled, the half-resolution variants decode like their full-resolution counterparts.
        var decodeVariant = v switch
        {
            BraraRoPackingVariant.HalfResolutionComponents => BraraRoPackingVariant.FullChannels,
            BraraRoPackingVariant.PackedRgbaHalfResolution => BraraRoPackingVariant.PackedRgba,
            _ => v,
        };

        // Each strip's h·n texels are passed to DecodeFace as one ts×ts tile with ts·ts = h·n; for
        // n = 256 this is h = 16 and ts = 64.
        var h = StripRows(n);
        var ts = (int)Math.Round(Math.Sqrt((double)h * n));
        // The strip buffers are allocated once and overwritten for every strip.
        var winds = new float[lo.Length][];
        for (var p = 0; p < lo.Length; p++) winds[p] = new float[h * n * expected[p].Channels];
        // StripRows returns a divisor of n, so the strips cover the face exactly with no partial
        // last strip, and the copies below stay inside each plane.
        for (var y0 = 0; y0 < n; y0 += h)
        {
            for (var p = 0; p < lo.Length; p++)
                Array.Copy(lo[p], y0 * n * expected[p].Channels, winds[p], 0, winds[p].Length);
            var tile = BraraRoPacking.DecodeFace(winds, ts, decodeVariant, layout);
            // The decoded strip lands at row y0 of dst, 12 floats per texel.
            Array.Copy(tile, 0, dst, y0 * n * 12, tile.Length);
        }
    }

    /// <returns>
    /// The rows h per strip: the largest divisor of n, at most n/ThumbSize, for which h·n is a perfect
    /// square (the decode tile side is √(h·n)); n when there is none.
    /// </returns>
    internal static int StripRows(int n)
    {
        // Searching downward from n/ThumbSize returns the largest qualifying height: n = 256 gives
        // h = 16 (16·256 = 64²), n = 48 gives h = 3 (144 = 12²) and n = 32 gives h = 2 (64 = 8²).
        for (var h = Math.Max(1, n / ThumbSize); h >= 1; h--)
            if (n % h == 0)
            {
                // The rounded root is squared back in long arithmetic, so the square test itself
                // is exact.
                var ts = (long)Math.Round(Math.Sqrt((double)h * n));
                if (ts * ts == h * (long)n) return h;
            }

        // With no such divisor, such as n = 8, where only h = 1 is tried and 8 is not a square,
        // the whole face is one strip, and n·n always forms an n×n tile.
        return n;
    }
    #endregion

    #region Faces from disk

    /// <summary>
    /// Reads a square EXR face with <paramref name="ch"/> channels, reoriented by <paramref name="t"/>,
    /// streamed in 64-row slabs.
    /// </summary>
    public static float[] ReadFace(string path, int ch, int t, out int size)
    {
        // The side is taken from the file's first row and reported through size so callers can
        // check it against decoded.json.
        var s = size = FaceWidth(path);
        var r = new float[s * s * ch];
        ForEachChunk(path, s, ch, (v0, rows, src) =>
        {
            for (var y = 0; y < rows; y++)
            {
                var dy = v0 + y;
                for (var x = 0; x < s; x++)
                {
                    // Flips are applied to the source coordinate first and the transpose second;
                    // that places source texel p where Transform with inverse false would read it
                    // from, so the result equals reading the face whole and transforming it
                    // forward.
                    var fy = (t & 4) != 0 ? s - 1 - dy : dy;
                    var fx = (t & 2) != 0 ? s - 1 - x : x;
                    int ty = (t & 1) != 0 ? fx : fy, tx = (t & 1) != 0 ? fy : fx;
                    // Channels arrive as separate slab arrays and are interleaved here, ch floats
                    // per texel.
                    for (var c = 0; c < ch; c++) r[(ty * s + tx) * ch + c] = src[c][y * s + x];
                }
            }
        });
        return r;
    }

    /// <summary>The width of a face file, read from its first row.</summary>
    static int FaceWidth(string path)
    {
        // Only row 0 is read, so the width is learned without loading the face.
        var head = ExrFile.ReadRows(path, 0, 1);
        if (head.Width < 1) throw new InvalidDataException(Path.GetFileName(path) + ": empty face.");
        return head.Width;
    }

    static void ForEachChunk(string path, int s, int ch, Action<int, int, float[][]> body)
    {
        string[] planes = ["R", "G", "B", "A"];
        // The last slab is shorter when s is not a multiple of 64: s = 100 reads rows 0..63, then
        // rows 64..99.
        for (var y0 = 0; y0 < s; y0 += ThumbSize * 4)
        {
            var rows = Math.Min(ThumbSize * 4, s - y0);
            var img = ExrFile.ReadRows(path, y0, rows);
            // Every slab must be s wide, matching the s rows iterated, which is what makes the
            // face square.
            if (img.Width != s) throw new InvalidDataException(Path.GetFileName(path) + ": square face expected.");
            var arr = new float[ch][];
            for (var c = 0; c < ch; c++) arr[c] = img.Plane(planes[c]);
            // The callback receives the slab's first row, its row count and one array per channel,
            // each indexed y·s + x within the slab.
            body(y0, rows, arr);
        }
        if (ExrFile.ReadRows(path, s - 1, 1).Width != s)
            throw new InvalidDataException(Path.GetFileName(path) + ": square face expected.");
    }

    /// <summary>A face plane averaged to t×t, read in slabs.</summary>
    static float[] PlaneThumb(string path, int ch, int t, int expected)
    {
        var s = FaceWidth(path);
        if (s != expected) throw new InvalidDataException($"{Path.GetFileName(path)} is {s}, decoded.json says {expected}.");
        // k is the block side: for s = 128 and t = 16, k = 8, and each thumbnail texel averages 64
        // source texels weighted by w = 1/64.
        var k = s / t;
        var o = new float[t * t * ch];
        var w = 1f / (k * k);
        // Accumulating weighted sums slab by slab gives block averages without holding the whole
        // face in memory.
        ForEachChunk(path, s, ch, (v0, rows, src) =>
        {
            for (var y = 0; y < rows; y++)
            for (var x = 0; x < s; x++)
                for (var c = 0; c < ch; c++)
                    o[((v0 + y) / k * t + x / k) * ch + c] += src[c][y * s + x] * w;
        });
        return o;
    }

    /// <summary>
    /// One plane of a Unity face, reoriented by <paramref name="transform"/>, checked against the size
    /// <c>decoded.json</c> records for it.
    /// </summary>
    internal static float[] ReadPlaneFace(SkyDecodedCase c, int plane, int unityFace, int transform)
    {
        var p = c.Planes[plane];
        // The file for delivered face unityFace of this plane is read and reoriented in one pass.
        var f = ReadFace(Path.Combine(c.Dir, p.Faces[unityFace]), p.Channels, transform, out var s);
        if (s != p.DecodedFaceSize)
            throw new InvalidDataException($"{c.CaseId}: {p.Faces[unityFace]} is {s}, decoded.json says {p.DecodedFaceSize}.");
        return f;
    }
    #endregion

    #region Orientation detection

    /// <summary>Sums the three channel groups (offsets 0, 3 and 8) of a 12-float-per-texel face and averages
    /// them to t×t blocks.</summary>
    static double[] Thumb(float[] comp, int n, int t)
    {
        var k = n / t;
        var o = new double[t * t * 3];
        for (var y = 0; y < n; y++)
        for (var x = 0; x < n; x++)
        {
            // Each input texel has 12 floats; only offsets 0..5 and 8..10 contribute, and offsets
            // 6, 7 and 11 are ignored.
            var p = (y * n + x) * 12;
            // Input texel (x,y) is folded into block (x/k, y/k) of the t×t output, three doubles
            // per block.
            var q = ((y / k) * t + x / k) * 3;
            o[q] += comp[p] + comp[p + 1] + comp[p + 2];
            o[q + 1] += comp[p + 3] + comp[p + 4] + comp[p + 5];
            o[q + 2] += comp[p + 8] + comp[p + 9] + comp[p + 10];
        }

        // Dividing by k² turns the block sums into block averages of the per-group sums.
        for (var i = 0; i < o.Length; i++) o[i] /= k * (double)k;
        return o;
    }

    /// <summary>
    /// For every Unity face, the sky face and transform whose thumbnail matches best. The best match must
    /// be less than half the runner-up's error, and each sky face may be taken once.
    /// </summary>
    public static SkyFaceMap[] DetectOrientation(SkyDecodedCase c, SpectralSkyCube cube)
    {
        const int faces = 6;
        var n = cube.Size;
        // The thumbnail side is 16 for cubes of 64 or more, n/4 below that (8 for n = 32), never
        // below 1. It is then cut to the smallest plane's decoded size, so every plane can be
        // averaged down to it.
        var thumb = Math.Max(1, Math.Min(ThumbSize, n / 4));
        foreach (var p in c.Planes) thumb = Math.Min(thumb, p.DecodedFaceSize);
        // Planes are reduced to the same thumbnail side before decoding, so the half-resolution
        // variants decode like their full-resolution counterparts.
        var decodeVariant = c.Variant switch
        {
            BraraRoPackingVariant.HalfResolutionComponents => BraraRoPackingVariant.FullChannels,
            BraraRoPackingVariant.PackedRgbaHalfResolution => BraraRoPackingVariant.PackedRgba,
            _ => c.Variant,
        };
        // Colour variants compare cube.Colour with the first plane's first three channels; the
        // others decode the plane thumbnails and compare the summed channel groups that Thumb
        // builds.
        var colour = decodeVariant == BraraRoPackingVariant.PackedRgba;
        var wantT = new double[faces][];
        // Reference thumbnails for the six sky faces are built once and reused for every delivered
        // face.
        for (var i = 0; i < faces; i++) wantT[i] = colour ? ColourThumb(cube.Colour[i], n, 3, thumb) : Thumb(cube.Components[i], n, thumb);

        var map = new SkyFaceMap[faces];
        var used = new bool[faces];
        for (var u = 0; u < faces; u++)
        {
            double[] have;
            if (colour)
            {
                var f0 = c.Planes[0];
                // ColourThumb is called with s equal to t, so k = 1 and it only keeps the first
                // three channels of the plane thumbnail.
                have = ColourThumb(PlaneThumb(Path.Combine(c.Dir, f0.Faces[u]), f0.Channels, thumb, f0.DecodedFaceSize), thumb, f0.Channels, thumb);
            }
            else
            {
                var planes = new float[c.Planes.Count][];
                for (var i = 0; i < planes.Length; i++)
                    planes[i] = PlaneThumb(Path.Combine(c.Dir, c.Planes[i].Faces[u]), c.Planes[i].Channels, thumb, c.Planes[i].DecodedFaceSize);
                // All plane thumbnails share one side, so the decode runs on a thumb×thumb face,
                // and Thumb with n = t = thumb only regroups the channels.
                have = Thumb(BraraRoPacking.DecodeFace(planes, thumb, decodeVariant, c.Layout), thumb, thumb);
            }

            var best = double.MaxValue;
            var second = double.MaxValue;
            int bt = -1, bs = -1;
            // All 48 pairs of sky face and transform are scored. best and second hold the two
            // lowest scores over all of them, so two transforms of the same sky face can also make
            // a match ambiguous.
            for (var s2 = 0; s2 < faces; s2++)
                for (var tr = 0; tr < 8; tr++)
                {
                    var g = TransformThumb(have, thumb, tr);
                    // Per channel, relative to that channel's own intensity, so no single channel decides
                    // the orientation.
                    double d = 0;
                    for (var ch = 0; ch < 3; ch++)
                    {
                        // tot starts at 1e-30 so an all-black channel gives 0 instead of a
                        // division by zero. Since dif never exceeds tot, each channel's term lies
                        // between 0 and 1 and d between 0 and 3.
                        double dif = 0, tot = 1e-30;
                        for (var i = ch; i < g.Length; i += 3) { dif += Math.Abs(g[i] - wantT[s2][i]); tot += Math.Abs(wantT[s2][i]) + Math.Abs(g[i]); }
                        d += dif / tot;
                    }

                    if (d < best) { second = best; best = d; bs = s2; bt = tr; }
                    else if (d < second) second = d;
                }

            // The runner-up must be more than twice as far: best 0.1 passes with next 0.25 and
            // throws with next 0.15. The negated test also throws when no score beat
            // double.MaxValue, before used[bs] is read with bs = -1. Sky faces are claimed
            // greedily in delivered-face order, so one already claimed is an error, not a
            // fall-back to the next candidate.
            if (!(second > 2 * best) || used[bs])
                throw new InvalidDataException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{c.CaseId}: Unity face {u} orientation is ambiguous (best {best:G4} to face {bs}, next {second:G4})."));
            used[bs] = true;
            // Both scores are kept so WriteInfo can report how clear the match was.
            map[u] = new SkyFaceMap(u, bs, bt, best, second);
        }

        return map;
    }

    /// <summary>A colour image averaged to t×t per channel, no intensity normalisation (for comparison).</summary>
    static double[] ColourThumb(float[] img, int s, int ch, int t)
    {
        var k = s / t;
        var o = new double[t * t * 3];
        // Only the first three of each texel's ch channels are summed; the block sums become
        // averages below.
        for (var y = 0; y < s; y++)
        for (var x = 0; x < s; x++)
            for (var c = 0; c < 3; c++) o[((y / k) * t + x / k) * 3 + c] += img[(y * s + x) * ch + c];
        for (var i = 0; i < o.Length; i++) o[i] /= (double)k * k;
        return o;
    }

    /// <summary>
    /// Uses the same index mapping as forward Transform on a t×t thumbnail with three doubles per
    /// texel, so the winning tr is the transform the face readers then apply.
    /// </summary>
    static double[] TransformThumb(double[] img, int t, int tr)
    {
        var r = new double[img.Length];
        for (var y = 0; y < t; y++)
        for (var x = 0; x < t; x++)
        {
            int tx = (tr & 1) != 0 ? y : x, ty = (tr & 1) != 0 ? x : y;
            int fx = (tr & 2) != 0 ? t - 1 - tx : tx;
            int fy = (tr & 4) != 0 ? t - 1 - ty : ty;
            for (var c = 0; c < 3; c++) r[(y * t + x) * 3 + c] = img[(fy * t + fx) * 3 + c];
        }

        return r;
    }

    #endregion

    #region Pipeline

    /// <summary>
    /// Decodes Unity face u, reoriented by <paramref name="transform"/>, into <paramref name="dst"/> at size n.
    /// Transforms without a transpose are streamed row by row; the others read every plane face whole.
    /// </summary>
    internal static void DecodeUnityFace(SkyDecodedCase c, int u, int transform, int n, float[] dst)
    {
        // Without a transpose, each output row comes from one source row or its mirror, so the
        // face can be read strip by strip; a transpose turns rows into columns and needs the whole
        // plane face.
        if ((transform & 1) == 0)
        {
            DecodeUnityFaceStreamed(c, u, transform, n, dst);
            return;
        }

        var planes = new float[c.Planes.Count][];
        var sizes = new int[c.Planes.Count];
        for (var p = 0; p < planes.Length; p++)
        {
            sizes[p] = c.Planes[p].DecodedFaceSize;
            // ReadPlaneFace checks each file's size against DecodedFaceSize before DecodeInto
            // resamples it.
            planes[p] = ReadPlaneFace(c, p, u, transform);
        }

        // c.Variant is passed unchanged; DecodeInto does the half-resolution mapping itself.
        DecodeInto(planes, sizes, n, c.Variant, c.Layout, dst);
    }

    /// <summary>
    /// DecodeUnityFace for transform &amp; 1 == 0, in strips of <see cref="StripRows"/> rows like
    /// <see cref="DecodeInto"/>, reading only the rows each strip needs.
    /// </summary>
    static void DecodeUnityFaceStreamed(SkyDecodedCase c, int u, int transform, int n, float[] dst)
    {
        var expected = BraraRoPacking.Describe(c.Variant, c.Layout);
        var decodeVariant = c.Variant switch
        {
            BraraRoPackingVariant.HalfResolutionComponents => BraraRoPackingVariant.FullChannels,
            BraraRoPackingVariant.PackedRgbaHalfResolution => BraraRoPackingVariant.PackedRgba,
            _ => c.Variant,
        };
        // Same strip height and tile side as DecodeInto, so both paths hand DecodeFace tiles of
        // the same shape.
        var h = StripRows(n);
        var ts = (int)Math.Round(Math.Sqrt((double)h * n));

        // All face sizes are checked before any strip is decoded, so a wrong file fails before dst
        // is partly written.
        var paths = new string[c.Planes.Count];
        for (var p = 0; p < paths.Length; p++)
        {
            paths[p] = Path.Combine(c.Dir, c.Planes[p].Faces[u]);
            var size = FaceWidth(paths[p]);
            if (size != c.Planes[p].DecodedFaceSize)
                throw new InvalidDataException($"{c.CaseId}: {c.Planes[p].Faces[u]} is {size}, decoded.json says {c.Planes[p].DecodedFaceSize}.");
        }

        var winds = new float[paths.Length][];
        for (var y0 = 0; y0 < n; y0 += h)
        {
            for (var p = 0; p < paths.Length; p++)
            {
                var size = c.Planes[p].DecodedFaceSize;
                var ch = expected[p].Channels;
                // Source rows of the strip, including the row the bilinear taps reach past its edge.
                int r0, r1;
                // At full size the strip's rows map one to one onto source rows.
                if (size == n) { r0 = y0; r1 = y0 + h - 1; }
                else
                {
                    // r0 is the upper tap row of the strip's first output row and r1 the lower tap
                    // row of its last; for size 128, n 256, h 16 and y0 16 this gives r0 = 7 and
                    // r1 = 16, ten source rows.
                    r0 = Math.Clamp((int)Math.Floor((y0 + 0.5) * size / n - 0.5), 0, size - 2);
                    r1 = Math.Clamp((int)Math.Floor((y0 + h - 1 + 0.5) * size / n - 0.5), 0, size - 2) + 1;
                }

                var sub = ReadRowsOriented(paths[p], size, ch, transform, r0, r1);
                // A full-size strip is used as read; a smaller plane's rows are resampled to h
                // rows of width n, with tap rows taken relative to r0.
                winds[p] = size == n ? sub : ResampleRows(sub, r0, size, ch, n, y0, h);
            }

            var tile = BraraRoPacking.DecodeFace(winds, ts, decodeVariant, c.Layout);
            Array.Copy(tile, 0, dst, y0 * n * 12, tile.Length);
        }
    }

    /// <summary>
    /// Rows [lo, hi] of a square face, reoriented by a transform without transposition (flips only).
    /// </summary>
    internal static float[] ReadRowsOriented(string path, int s, int ch, int transform, int lo, int hi)
    {
        if ((transform & 1) != 0)
            throw new ArgumentException("Row reading needs a transform without transposition.", nameof(transform));

        string[] planes = ["R", "G", "B", "A"];
        var flipX = (transform & 2) != 0;
        var flipY = (transform & 4) != 0;
        // With flipY, output rows lo..hi come from the mirrored source rows s-1-hi..s-1-lo, so one
        // contiguous read covers them. For s = 8, lo = 2 and hi = 3 this reads rows 4 and 5, and
        // output row 2 takes source row 5.
        var srcY0 = flipY ? s - 1 - hi : lo;
        var rows = hi - lo + 1;
        var img = ExrFile.ReadRows(path, srcY0, rows);
        var arr = new float[ch][];
        for (var c = 0; c < ch; c++) arr[c] = img.Plane(planes[c]);

        var r = new float[rows * s * ch];
        for (var y = 0; y < rows; y++)
        {
            // v is the source row for output row lo+y, and v - srcY0 is its index inside the read
            // slab.
            var v = flipY ? s - 1 - (lo + y) : lo + y;
            for (var x = 0; x < s; x++)
            {
                var u = flipX ? s - 1 - x : x;
                for (var c = 0; c < ch; c++) r[(y * s + x) * ch + c] = arr[c][(v - srcY0) * s + u];
            }
        }

        return r;
    }

    /// <summary>
    /// Rows [y0, y0+h) of the plane bilinearly resampled up to n, from source rows starting at
    /// <paramref name="lo"/> — the row-wise twin of <see cref="Resample"/>.
    /// </summary>
    static float[] ResampleRows(float[] sub, int lo, int s, int ch, int n, int y0, int h)
    {
        var r = new float[h * n * ch];
        for (var y = y0; y < y0 + h; y++)
        {
            // The same pixel-centre mapping and clamping as Resample, so a strip equals the same
            // rows of a whole-plane Resample.
            var fy = (y + 0.5) * s / n - 0.5;
            var y0i = Math.Clamp((int)Math.Floor(fy), 0, s - 2);
            var wy = Math.Clamp(fy - y0i, 0.0, 1.0);
            // a indexes the upper tap row inside sub, which starts at source row lo; with the
            // DecodeUnityFaceStreamed example, y = 31 gives y0i = 15 and a = 8, and a+1 = 9 is the
            // tenth and last row read.
            var a = y0i - lo;
            for (var x = 0; x < n; x++)
            {
                var fx = (x + 0.5) * s / n - 0.5;
                var x0i = Math.Clamp((int)Math.Floor(fx), 0, s - 2);
                var wx = Math.Clamp(fx - x0i, 0.0, 1.0);
                for (var c = 0; c < ch; c++)
                {
                    var p = sub[(a * s + x0i) * ch + c];
                    var q = sub[(a * s + x0i + 1) * ch + c];
                    var d = sub[((a + 1) * s + x0i) * ch + c];
                    var e = sub[((a + 1) * s + x0i + 1) * ch + c];
                    r[((y - y0) * n + x) * ch + c] = (float)(((p * (1 - wx) + q * wx) * (1 - wy) + (d * (1 - wx) + e * wx) * wy));
                }
            }
        }

        return r;
    }

    /// <summary>Decodes every case's planes into the sky frame and checks them with the speed pack check.</summary>
    /// <remarks>
    /// Orientation is detected per case; --orientation overrides it with one transform for every face of every case.
    /// </remarks>
    public static void Run(SkySectorRecipeFile file, string manifestPath, string speedPath, string decodedRoot,
        string outDir, int width, int height, double vfov, double? speedSaturation, TextWriter log) =>
        Run(file, manifestPath, speedPath, decodedRoot, outDir, width, height, vfov, speedSaturation, null, log);

    public static void Run(SkySectorRecipeFile file, string manifestPath, string speedPath, string decodedRoot,
        string outDir, int width, int height, double vfov, double? speedSaturation, int? orientation, TextWriter log)
    {
        var cases = new List<SkyPackCheckCase>();
        foreach (var c in List(decodedRoot))
        {
            // Every case must belong to the recipe's sector.
            if (c.SectorKey != file.SectorKey)
                throw new InvalidDataException($"{c.CaseId}: decoded sector {c.SectorKey}, recipe {file.SectorKey}.");
            // Both callbacks capture maps: the decode callback fills it and the info writer reads
            // it, so info written before decoding shows an empty faceOrientation list.
            var maps = Array.Empty<SkyFaceMap>();
            cases.Add(new SkyPackCheckCase(c.CaseId, (cube, decoded) =>
            {
                if (c.FaceSize != cube.Size)
                    throw new InvalidDataException($"{c.CaseId}: face {c.FaceSize}, speed data {cube.Size}.");
                // A forced orientation maps each delivered face u to sky face u with the same
                // transform and NaN errors; WriteInfo reports those as coming from --orientation.
                var detected = orientation is { } t
                    ? new[] { 0, 1, 2, 3, 4, 5 }.Select(u => new SkyFaceMap(u, u, t, double.NaN, double.NaN)).ToArray()
                    : DetectOrientation(c, cube);
                maps = detected;
                foreach (var m in detected)
                {
                    // Each delivered face is decoded at the cube's face size straight into the
                    // destination array of its matched sky face.
                    DecodeUnityFace(c, m.UnityFace, m.Transform, cube.Size, decoded[m.SkyFace]);
                    SkySpeedPackCheck.Compact();
                }
                log.WriteLine("[speed-decoded-check] " + c.CaseId + ": грани Unity → skybake " +
                    string.Join(", ", Array.ConvertAll(maps, m => $"{m.UnityFace}→{m.SkyFace} {TransformName(m.Transform)}")));
            }, w => WriteInfo(w, c, maps)));
        }

        SkySpeedPackCheck.RunCases(file, manifestPath, speedPath, outDir, "decoded-check-" + file.SectorKey + ".json",
            width, height, vfov, speedSaturation, cases, log);
    }

    /// <summary>
    /// Writes properties only, without opening or closing an object, so the caller must have an
    /// object open on w.
    /// </summary>
    internal static void WriteInfo(Utf8JsonWriter w, SkyDecodedCase c, SkyFaceMap[] maps)
    {
        w.WriteString("packingVariant", c.Variant.ToString());
        w.WriteString("planeLayout", SkySpeedPack.LayoutName(c.Layout));
        // Top-level decoded.json properties other than those listed are copied as they stand.
        foreach (var p in c.Info.EnumerateObject())
            if (p.Name is not ("format" or "planes" or "caseId" or "variant" or "planeLayout" or "sectorKey" or "faceSize"))
                p.WriteTo(w);
        w.WriteStartArray("planes");
        foreach (var p in c.Planes)
        {
            w.WriteStartObject();
            // Plane entries are copied without their face file lists.
            foreach (var v in p.Info.EnumerateObject()) if (v.Name != "faces") v.WriteTo(w);
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("faceOrientation");
        foreach (var m in maps)
        {
            w.WriteStartObject();
            w.WriteNumber("unityFace", m.UnityFace);
            w.WriteNumber("skyFace", m.SkyFace);
            w.WriteNumber("transform", m.Transform);
            w.WriteString("transformName", TransformName(m.Transform));
            // A NaN error marks a forced orientation from Run, so thumbnail scores are written
            // only for detected ones.
            if (double.IsNaN(m.Error)) w.WriteString("source", "--orientation");
            else
            {
                w.WriteNumber("thumbError", Math.Round(m.Error, 6));
                w.WriteNumber("nextThumbError", Math.Round(m.SecondError, 6));
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
    }
    #endregion
}

/// <summary>What a speed-pack delivery wrote: its files, their plane bytes and the number of planes kept.</summary>
public sealed class SkySpeedDeliverResult
{
    /// <summary>
    /// With required and init, every object initializer must set all three properties, and they
    /// cannot change afterwards.
    /// </summary>
    public required IReadOnlyList<string> Files { get; init; }

    public required long PlaneBytes { get; init; }

    public required int PlanesKept { get; init; }
}
