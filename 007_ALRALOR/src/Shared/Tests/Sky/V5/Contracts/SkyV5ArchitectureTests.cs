/*
 * Walks the type graph reachable from SectorVisualRecipe through public property types, using a
 * breadth-first queue and a visited set. It asserts that every non-System type sits in the
 * contracts namespace and that no type or property carries a forbidden name. Two further tests,
 * tagged with the LeftOut category, read the shared Sky V5 source files from disk. One scans them
 * for forbidden dependency text, and the other confirms that the Unity client folder is a symlink
 * to the shared root whose files match byte for byte.
 */
using System.Reflection;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

/// <summary>Proves the pure contract boundary with reflection.</summary>
[TestFixture]
public sealed class SkyV5ArchitectureTests
{
    /// <summary>
    /// Matching is by exact name against both type names and property names, so "Texture" does not
    /// catch "TextureSet", but a property simply named "Camera" fails the walk.
    /// </summary>
    private static readonly string[] ForbiddenRecipeSurfaceNames =
    {
        "SkyQualityProfile", "Observer", "Beta", "Velocity", "Camera",
        "Texture", "Texture2D", "Material", "GameObject", "RenderTexture",
        "CdnUrl", "Auth", "GalaxyCoordinate", "BakeKey"
    };

    [Test]
    public void RecipeObjectGraph_ContainsOnlyPureSharedContractsAndNoRuntimeSurface()
    {
        Queue<Type> pending = new();
        HashSet<Type> visited = new();
        pending.Enqueue(typeof(SectorVisualRecipe));

        while (pending.Count > 0)
        {
            Type type = Unwrap(pending.Dequeue());
            // visited.Add runs before the leaf check, so a repeated type is skipped at once;
            // System leaves are recorded but never asserted on or expanded, which is what stops
            // the walk at int, string or decimal.
            if (!visited.Add(type) || IsSystemLeaf(type)) continue;

            Assert.That(type.Namespace, Is.EqualTo("ALRALOR.Shared.Sky.V5.Contracts"), $"Recipe graph leaked non-contract type {type.FullName}.");
            Assert.That(ForbiddenRecipeSurfaceNames, Does.Not.Contain(type.Name), $"Recipe graph leaked forbidden type {type.FullName}.");

            // Only public properties are followed; fields and non-public members are not part of
            // the walked graph.
            foreach (PropertyInfo property in type.GetProperties())
            {
                Assert.That(ForbiddenRecipeSurfaceNames, Does.Not.Contain(property.Name), $"Recipe graph leaked forbidden property {type.Name}.{property.Name}.");
                // A property of type T[] or List<T> contributes T rather than the container, so
                // container types never need to live in the contracts namespace.
                foreach (Type nested in Expand(property.PropertyType))
                {
                    pending.Enqueue(nested);
                }
            }
        }

        // Separate from the walk: StarId must expose no property named Coordinates or Position.
        Assert.That(typeof(StarId).GetProperties().Select(value => value.Name), Does.Not.Contain("Coordinates").And.Not.Contain("Position"));
    }

    /// <summary>
    /// The category lets a runner include or exclude these disk-reading tests by name.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ProductionSources_HaveNoUnityProtoReflectionRendererOrGateDependency()
    {
        string repositoryRoot = FindRepositoryRoot();
        string v5Source = Path.Combine(repositoryRoot, "src", "shared", "Sky", "V5");
        string[] forbiddenTokens =
        {
            "using UnityEngine", "UnityEngine.", "using Google.Protobuf", "Google.Protobuf.", "using System.Text.Json", "System.Text.Json.",
            "using System.Reflection", "System.Reflection.", "ALRALOR.Shared.Physics.Gate", "HLSLPROGRAM", "UnityEngine.Rendering",
            "RenderTexture", "GameObject", "Texture2D", "Shader.Find"
        };

        // Each .cs file in every subfolder is read as raw text, so a forbidden token inside a
        // comment or string literal fails just as a real reference does.
        foreach (string path in Directory.EnumerateFiles(v5Source, "*.cs", SearchOption.AllDirectories))
        {
            string source = File.ReadAllText(path);
            foreach (string fragment in forbiddenTokens)
            {
                Assert.That(source, Does.Not.Contain(fragment), $"{Path.GetRelativePath(repositoryRoot, path)} contains forbidden dependency '{fragment}'.");
            }
        }
    }

    [Category("LeftOut")]
    [Test]
    public void UnitySharedSourceLink_ExposesTheSameSkyV5Sources()
    {
        string repositoryRoot = FindRepositoryRoot();
        string sharedRoot = Path.Combine(repositoryRoot, "src", "shared");
        DirectoryInfo mirror = new(Path.Combine(repositoryRoot, "src", "clients", "unity", "Assets", "_Project", "Scripts", "Shared"));
        // returnFinalTarget follows a chain of links to its end; a plain directory yields null,
        // which the next assertion reports.
        FileSystemInfo? resolved = mirror.ResolveLinkTarget(returnFinalTarget: true);
        Assert.That(resolved, Is.Not.Null, "Unity shared-source path must remain a symlink.");
        // A backslash separator means Windows paths, which are compared case-insensitively;
        // elsewhere comparison is ordinal and case-sensitive.
        StringComparer pathComparer = Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        Assert.That(Path.GetFullPath(resolved!.FullName), Is.EqualTo(Path.GetFullPath(sharedRoot)).Using<string>(pathComparer.Compare));

        foreach (string sourcePath in Directory.EnumerateFiles(Path.Combine(sharedRoot, "Sky", "V5"), "*.cs", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(sharedRoot, sourcePath);
            string unityPath = Path.Combine(mirror.FullName, relativePath);
            Assert.That(File.Exists(unityPath), Is.True, $"Unity shared link misses {relativePath}.");
            // Comparing raw bytes rather than text also catches encoding or line-ending
            // differences.
            Assert.That(File.ReadAllBytes(unityPath), Is.EqualTo(File.ReadAllBytes(sourcePath)));
        }
    }

    /// <summary>
    /// Yields what a property type refers to: an array's element type, each argument of a generic
    /// type, or otherwise the type itself.
    /// </summary>
    private static IEnumerable<Type> Expand(Type type)
    {
        if (type.IsArray)
        {
            yield return type.GetElementType()!;
            yield break;
        }

        if (type.IsGenericType)
        {
            foreach (Type argument in type.GetGenericArguments())
            {
                yield return argument;
            }
            yield break;
        }

        yield return type;
    }

    /// <summary>
    /// Strips Nullable&lt;T&gt; so a queued nullable struct is checked as its underlying struct.
    /// </summary>
    private static Type Unwrap(Type type) => Nullable.GetUnderlyingType(type) ?? type;

    /// <summary>
    /// The namespace test is a plain "System" prefix match, and a type with no namespace is not a
    /// leaf, so it reaches the namespace assertion and fails it.
    /// </summary>
    private static bool IsSystemLeaf(Type type) =>
        type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || (type.Namespace?.StartsWith("System", StringComparison.Ordinal) ?? false);

    private static string FindRepositoryRoot()
    {
        // Climbs from the test output folder until a folder holding ALRALOR.sln is
        // found, so the test passes from any build output depth.
        DirectoryInfo? directory = new(TestContext.CurrentContext.TestDirectory);
        while (directory is not null)
        {
            string candidate = Path.Combine(directory.FullName, "ALRALOR.sln");
            if (File.Exists(candidate)) return directory.FullName;
            directory = directory.Parent;
        }

        throw new DirectoryNotFoundException("Could not find U2 repository root from the test directory.");
    }
}
