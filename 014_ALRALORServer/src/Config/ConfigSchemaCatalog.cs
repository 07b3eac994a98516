/*
 * Builds JSON Schema documents for config DTOs by having NJsonSchema infer a schema from the CLR
 * type, then correcting it against the contract that ConfigJson.Options actually serializes. Build
 * runs a fixed pipeline: generate with a Vector2 mapper, prune to serialized members and required
 * sets, add numeric minimums and required fields, expand polymorphic field types into oneOf
 * branches, and for the ship type add an anyOf alternative. Generate turns that result into text.
 * BuildStructural reparses that text with every numeric bound removed.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging.Abstractions;
using NJsonSchema;
using NJsonSchema.Generation;
using NJsonSchema.Generation.TypeMappers;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using Vector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Server.Config;

/// <summary>
/// Каталог JSON Schema файлов конфигурации. Источник правды — публичные DTO
/// (<see cref="LocationConfig"/>, <see cref="U2.Shared.Ships.ShipConfig"/>):
/// схема выводится из CLR-типа и корректируется под профиль сериализации
/// <c>ConfigJson.Options</c>.
/// </summary>
public static class ConfigSchemaCatalog
{
    /// <summary>
    /// Каноничная таблица корневых схем «тип → файл → подкаталог».
    /// Порядок фиксирован.
    /// </summary>
    public static readonly IReadOnlyList<SchemaTarget> Targets = new[]
    {
        new SchemaTarget("sector.schema.json", typeof(LocationConfig), "sectors"),
        new SchemaTarget("ship.schema.json", typeof(ALRALOR.Shared.Ships.ShipConfig), "ships"),
        new SchemaTarget("galaxy.schema.json", typeof(ALRALOR.Shared.Config.GalaxyConfig), "galaxy"),
    };

    /// <summary>
    /// Одна строка каталога: файл схемы, CLR-тип источника правды и подкаталог,
    /// куда кладётся файл.
    /// </summary>
    public sealed record SchemaTarget(string FileName, Type Type, string ConfigSubdir);

    /// <summary>
    /// Строит схему для указанного CLR-типа: структура выводится NJsonSchema из
    /// публичного DTO, кастомный
    /// <c>NJsonSchema.Generation.TypeMappers</c> заменяет эвристику структурной
    /// формой <see cref="Vector2"/>, затем схема приводится к сериализуемой
    /// форме и дополняется ограничениями.
    /// </summary>
    public static JsonSchema Build(Type type)
    {
        // Names and discriminators come from ConfigJson.Options via BuildSettings, so the pruning
        // and polymorphism steps below read the same property names the generator emitted.
        var schema = JsonSchema.FromType(type, BuildSettings());
        // Pruning must come first: it is the step that adds required entries from nullability, so
        // the later steps that add or remove required fields work on its result and are not
        // overwritten by it.
        PruneToSerializedShape(schema, type);
        ApplyThrustMinimums(schema);
        ApplyAsteroidSurfaceRequirements(schema);
        ApplyFieldPolymorphism(schema);
        // Only the ship root gets the hull/assembly alternative; ApplyAssemblyAlternative indexes
        // ShipHull and ShipPropulsion directly and would throw KeyNotFoundException for a root
        // whose schema lacks them.
        if (type == typeof(ALRALOR.Shared.Ships.ShipConfig))
        {
            ApplyAssemblyAlternative(schema);
        }
        return schema;
    }

    /// <summary>
    /// Rewrites each listed polymorphic base type that appears in the definitions into one closed
    /// oneOf branch per derived type, as ConfigJson.Options registers them. Base types absent from
    /// the definitions are skipped.
    /// </summary>
    static void ApplyFieldPolymorphism(JsonSchema schema)
    {
        foreach (var type in new[]
        {
            typeof(ALRALOR.Shared.Fields.FieldPayload),
            typeof(ALRALOR.Shared.Fields.FieldShape),
            typeof(ALRALOR.Shared.Fields.FieldDrift),
            typeof(ALRALOR.Shared.Fields.FieldInstancePayload),
        })
        {
            if (!schema.Definitions.TryGetValue(type.Name, out var definition))
            {
                continue;
            }
            // The null-forgiving operator expects ConfigJson.Options to declare polymorphism for
            // every listed base type that reaches this line.
            var polymorphism = ConfigJson.Options.GetTypeInfo(type).PolymorphismOptions!;
            // The base definition is opened so that members belonging only to one variant pass it;
            // each oneOf branch below is closed with AllowAdditionalProperties = false and does
            // the strict checking.
            definition.AllowAdditionalProperties = true;
            foreach (var derived in polymorphism.DerivedTypes)
            {
                var member = new JsonSchema { Type = JsonObjectType.Object, AllowAdditionalProperties = false };
                var discriminator = new JsonSchemaProperty { Type = JsonObjectType.String };
                // Each branch pins the discriminator to a single string, so a document carrying a
                // given discriminator value can match only its own branch.
                discriminator.Enumeration.Add(derived.TypeDiscriminator!);
                member.Properties.Add(polymorphism.TypeDiscriminatorPropertyName, discriminator);
                member.RequiredProperties.Add(polymorphism.TypeDiscriminatorPropertyName);
                var info = ConfigJson.Options.GetTypeInfo(derived.DerivedType);
                foreach (var property in info.Properties)
                {
                    // Nullable<T> is unwrapped so that double? and enum? members are typed like
                    // their underlying type; nullability is added back afterwards as an extra null
                    // type.
                    var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    var value = new JsonSchemaProperty();
                    if (propertyType == typeof(double))
                    {
                        value.Type = JsonObjectType.Number;
                        value.Format = JsonFormatStrings.Double;
                    }
                    else if (propertyType.IsEnum)
                    {
                        value.Type = JsonObjectType.String;
                        foreach (var name in Enum.GetNames(propertyType))
                        {
                            value.Enumeration.Add(name);
                        }
                    }
                    else
                    {
                        // Only double and enum members are mapped; a variant with any other member
                        // type makes Build throw instead of emitting a partial schema.
                        throw new InvalidOperationException("Unsupported field schema member: " + property.Name);
                    }
                    if (Nullable.GetUnderlyingType(property.PropertyType) != null)
                    {
                        value.Type |= JsonObjectType.Null;
                    }
                    member.Properties.Add(property.Name, value);
                    // Required members of a branch follow the serializer contract's IsRequired,
                    // not nullability annotations.
                    if (property.IsRequired)
                    {
                        member.RequiredProperties.Add(property.Name);
                    }
                }
                definition.OneOf.Add(member);
            }
        }
    }

    /// <summary>
    /// Adds a zero minimum to the forward, reverse and lateral members of ThrustForce where they
    /// exist; BuildStructural strips these bounds again.
    /// </summary>
    static void ApplyThrustMinimums(JsonSchema schema)
    {
        if (!schema.Definitions.TryGetValue("ThrustForce", out var force))
        {
            return;
        }
        foreach (var name in new[] { "forward", "reverse", "lateral" })
        {
            if (force.Properties.TryGetValue(name, out var value))
            {
                value.Minimum = 0m;
            }
        }
    }

    static void ApplyAsteroidSurfaceRequirements(JsonSchema schema)
    {
        if (!schema.Definitions.TryGetValue("AsteroidSurface", out var surface))
        {
            return;
        }
        // The AsteroidSurface definition gets material and state as required on top of whatever
        // pruning derived.
        surface.RequiredProperties.Add("material");
        surface.RequiredProperties.Add("state");
    }

    /// <summary>
    /// Replaces fixed required physical fields with a root anyOf of two branches: one constrains
    /// hull to carry dryMass_t and propulsion to carry thrustForce_MN and
    /// accelerationAtDryMass_mps2, the other requires an assemblyProfile object.
    /// </summary>
    static void ApplyAssemblyAlternative(JsonSchema schema)
    {
        // Документ валиден либо физическим блоком, либо корпусом с композицией.
        schema.Definitions["ShipHull"].RequiredProperties.Remove("dryMass_t");
        schema.Definitions["ShipPropulsion"].RequiredProperties.Remove("thrustForce_MN");
        schema.Definitions["ShipPropulsion"].RequiredProperties.Remove("accelerationAtDryMass_mps2");

        var physical = new JsonSchema();
        physical.Properties["hull"] = RequiredObject("dryMass_t");
        physical.Properties["propulsion"] = RequiredObject("thrustForce_MN", "accelerationAtDryMass_mps2");

        var assembled = new JsonSchema();
        assembled.RequiredProperties.Add("assemblyProfile");
        assembled.Properties["assemblyProfile"] = new JsonSchemaProperty { Type = JsonObjectType.Object };

        schema.AnyOf.Add(physical);
        schema.AnyOf.Add(assembled);
    }

    /// <summary>
    /// Builds an object-typed property schema whose listed fields are required; it is used here for
    /// the physical branch of the ship alternative.
    /// </summary>
    static JsonSchemaProperty RequiredObject(params string[] fields)
    {
        var value = new JsonSchemaProperty { Type = JsonObjectType.Object };
        foreach (var field in fields)
        {
            value.RequiredProperties.Add(field);
        }
        return value;
    }

    /// <summary>
    /// То же, что <see cref="Build"/>, но возвращает JSON Schema-текст.
    /// </summary>
    public static string Generate(Type type) => Build(type).ToJson();

    /// <summary>
    /// Дубликат структурного вывода ТОЛЬКО для покрытия таблицы: каждое
    /// числовое ограничение рекурсивно выбрасывается.
    /// Канонический Build не меняется.
    /// </summary>
    public static Task<JsonSchema> BuildStructural(Type type)
    {
        // The schema is serialized and reparsed as a JsonNode tree, so stripping works on a copy
        // and the canonical Build output is left unchanged.
        var document = JsonNode.Parse(Generate(type))!.AsObject();
        StripNumericConstraints(document);
        return JsonSchema.FromJsonAsync(document.ToJsonString());
    }

    /// <summary>
    /// Walks a schema tree recursively. Arrays recurse into each item, non-object nodes and missing
    /// keys (null) stop the walk, and each object visited loses its numeric keywords.
    /// </summary>
    static void StripNumericConstraints(JsonNode? node)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                StripNumericConstraints(item);
            }
            return;
        }
        if (node is not JsonObject schema)
        {
            return;
        }
        foreach (var keyword in new[] { "minimum", "maximum", "exclusiveMinimum", "exclusiveMaximum", "multipleOf" })
        {
            schema.Remove(keyword);
        }
        // These containers map names to subschemas, so each value is visited; an array under
        // dependencies falls into the array branch and its strings are ignored.
        foreach (var container in new[] { "properties", "patternProperties",
            "definitions", "$defs", "dependentSchemas", "dependencies" })
        {
            if (schema[container] is JsonObject objects)
            {
                foreach (var value in objects)
                {
                    StripNumericConstraints(value.Value);
                }
            }
        }
        // Array-valued keywords such as allOf, oneOf and prefixItems are handled by the array
        // branch of the next call.
        foreach (var singleSchema in new[] { "items", "additionalItems", "prefixItems",
            "additionalProperties", "unevaluatedProperties", "unevaluatedItems", "contains",
            "propertyNames", "not", "allOf", "oneOf", "anyOf", "if", "then", "else" })
        {
            StripNumericConstraints(schema[singleSchema]);
        }
    }

    static SystemTextJsonSchemaGeneratorSettings BuildSettings()
    {
        var settings = new SystemTextJsonSchemaGeneratorSettings
        {
            // Имена и discriminator берутся из тех же опций сериализации, что и у
            // JSON-кодера: схема не может разойтись с ним.
            SerializerOptions = ConfigJson.Options,
        };
        // Vector2 is mapped to a fixed object with required numeric x and y and no extra
        // properties, replacing NJsonSchema's reflection-based shape.
        settings.TypeMappers.Add(new ObjectTypeMapper(typeof(Vector2), new JsonSchema
        {
            Type = JsonObjectType.Object,
            Properties =
            {
                { "x", new JsonSchemaProperty { Type = JsonObjectType.Number, IsRequired = true } },
                { "y", new JsonSchemaProperty { Type = JsonObjectType.Number, IsRequired = true } },
            },
            AllowAdditionalProperties = false,
        }));
        return settings;
    }

    /// <summary>
    /// NJsonSchema выводит схему по CLR-типу, а не по профилю кодирования: оставляет
    /// несериализуемые свойства и не требует ненулевые поля. Здесь схема
    /// корректируется так, чтобы генератор и JSON-кодер видели один и тот же контракт.
    /// </summary>
    static void PruneToSerializedShape(JsonSchema schema, Type rootType)
    {
        // Definitions are matched to CLR types by simple type name. Only definitions whose key
        // equals a collected type's name are pruned; the others are left as generated.
        var dtos = CollectDtoTypes(rootType);
        PruneObject(schema, rootType);
        foreach (var (name, definition) in schema.Definitions)
        {
            if (dtos.TryGetValue(name, out var clrType))
            {
                PruneObject(definition, clrType);
            }
        }
    }

    static void PruneObject(JsonSchema objectSchema, Type clrType)
    {
        // Types the serializer options cannot describe are left untouched, and so are non-object
        // kinds such as collections and dictionaries.
        JsonTypeInfo info;
        try
        {
            info = ConfigJson.Options.GetTypeInfo(clrType);
        }
        catch (Exception)
        {
            return;
        }
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }
        var allowed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in info.Properties)
        {
            allowed.Add(property.Name);
        }
        // The keys are copied with ToList because the schema's property dictionary is modified
        // inside the loop.
        var unknown = objectSchema.Properties.Keys.Where(key => !allowed.Contains(key)).ToList();
        foreach (var key in unknown)
        {
            objectSchema.Properties.Remove(key);
            objectSchema.RequiredProperties.Remove(key);
        }
        var context = new System.Reflection.NullabilityInfoContext();
        // A contract that marks some members required (the closed ship profile in ConfigJson)
        // names its required set itself; nullability annotations decide only for the others.
        var explicitContract = info.Properties.Any(property => property.IsRequired);
        foreach (var property in info.Properties)
        {
            // Members missing from the schema, or already required, are left as they are.
            if (!objectSchema.Properties.ContainsKey(property.Name)
                || objectSchema.RequiredProperties.Contains(property.Name))
            {
                continue;
            }
            // Обязательным становится свойство, помеченное required, либо ненулевое
            // по аннотациям nullability.
            if (property.IsRequired
                || (!explicitContract
                    && property.AttributeProvider is System.Reflection.PropertyInfo declaration
                    && IsNonNullable(context, declaration)))
            {
                objectSchema.RequiredProperties.Add(property.Name);
            }
        }
    }

    /// <summary>
    /// Nullable&lt;T&gt; is always optional. For other types only an explicit nullable write state
    /// makes the member optional, so a nullability state of Unknown (for example, oblivious code)
    /// counts as non-nullable and the member becomes required.
    /// </summary>
    static bool IsNonNullable(System.Reflection.NullabilityInfoContext context, System.Reflection.PropertyInfo property)
    {
        if (Nullable.GetUnderlyingType(property.PropertyType) != null)
        {
            return false;
        }
        var write = context.Create(property).WriteState;
        return write != System.Reflection.NullabilityState.Nullable;
    }

    /// <summary>
    /// Depth-first walk over the property types reachable from the root. TryAdd keyed by simple
    /// name both prevents infinite loops on cycles and keeps the first type seen when two types
    /// share a name.
    /// </summary>
    static Dictionary<string, Type> CollectDtoTypes(Type root)
    {
        var dtos = new Dictionary<string, Type>(StringComparer.Ordinal);
        var pending = new Stack<Type>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var type = pending.Pop();
            if (!IsDtoObject(type) || !dtos.TryAdd(type.Name, type))
            {
                continue;
            }
            foreach (var property in type.GetProperties())
            {
                foreach (var nested in NestedDtoTypes(property.PropertyType))
                {
                    pending.Push(nested);
                }
            }
        }
        return dtos;
    }

    /// <summary>
    /// Descends one level only: an array element type, the generic arguments of a generic type, or
    /// the type itself; arrays of generics and nested generic arguments are not unwrapped further.
    /// </summary>
    static IEnumerable<Type> NestedDtoTypes(Type propertyType)
    {
        if (propertyType.IsArray)
        {
            var element = propertyType.GetElementType();
            if (element != null && IsDtoObject(element))
            {
                yield return element;
            }
            yield break;
        }
        if (propertyType.IsGenericType)
        {
            foreach (var argument in propertyType.GetGenericArguments())
            {
                if (IsDtoObject(argument))
                {
                    yield return argument;
                }
            }
            yield break;
        }
        if (IsDtoObject(propertyType))
        {
            yield return propertyType;
        }
    }

    /// <summary>
    /// Only classes are DTOs here, so structs, enums and string are excluded, and the type's
    /// namespace must start with the given ordinal prefix.
    /// </summary>
    static bool IsDtoObject(Type type) =>
        type.IsClass && type != typeof(string)
        && type.Namespace is { } rootNamespace && rootNamespace.StartsWith("U2.Shared", StringComparison.Ordinal);
}
