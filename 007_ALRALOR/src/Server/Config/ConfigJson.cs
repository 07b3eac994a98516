using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Server.Config;

/// <summary>
/// Профили System.Text.Json для файлов configs/: camelCase-имена, enum — строкой (без чисел),
/// неизвестные и повторные поля отвергаются, [Obsolete]- и вычисляемые свойства не пишутся,
/// поля среды сектора — полиморфные по дискриминатору "kind".
/// </summary>
public static class ConfigJson
{
    /// <summary>Имя дискриминатора полиморфных узлов среды сектора.</summary>
    public const string KindProperty = "kind";

    /// <summary>Рантайм-профиль: полная проверка среды сектора.</summary>
    public static JsonSerializerOptions Options { get; } = Create(runtime: true);

    /// <summary>Структурный профиль: среда сектора читается без рантайм-проверки.</summary>
    public static JsonSerializerOptions StructuralOptions { get; } = Create(runtime: false);

    /// <summary>
    /// Профиль сборочных файлов кораблей (assemblyProfile): масса, тяга и ускорение приходят из
    /// профиля и в файле отсутствуют.
    /// </summary>
    public static JsonSerializerOptions ShipAssemblyOptions { get; } = Create(runtime: true, shipAssembly: true);

    /// <summary>Поля, которые сборочный файл корабля не несёт.</summary>
    private static readonly HashSet<string> AssemblyAggregates = new(StringComparer.Ordinal)
    {
        "dryMass_t", "thrustForce_MN", "accelerationAtDryMass_mps2",
    };

    private static JsonSerializerOptions Create(bool runtime, bool shipAssembly = false)
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(DropObsoleteProperties);
        resolver.Modifiers.Add(DropComputedProperties);
        resolver.Modifiers.Add(info => RequireShipMembers(info, shipAssembly));
        resolver.Modifiers.Add(OmitAbsentEnvironment);
        resolver.Modifiers.Add(AddFieldPolymorphism);
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            IgnoreReadOnlyProperties = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            AllowDuplicateProperties = false,
            // Параметр конструктора без значения по умолчанию обязателен: пропуск не читается как 0.
            RespectRequiredConstructorParameters = true,
            NumberHandling = JsonNumberHandling.Strict,
            TypeInfoResolver = resolver,
        };
        options.Converters.Add(new JsonStringEnumConverter(namingPolicy: null, allowIntegerValues: false));
        options.Converters.Add(new Vector2JsonConverter());
        options.Converters.Add(new SectorEnvironmentJsonConverter(runtime));
        options.MakeReadOnly();
        return options;
    }

    /// <summary>
    /// Читает узел base среды сектора: объект с температурой и внешними потоками тепла.
    /// Читатель стоит на начале значения.
    /// </summary>
    public static void ReadEnvironmentBase(ref Utf8JsonReader reader, JsonSerializerOptions options, SectorEnvironmentConfig value)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected base object");
        value.Base = JsonSerializer.Deserialize<GovernorEnvironmentV03>(ref reader, options)
            ?? throw new JsonException("Expected base object");
    }

    private static void DropObsoleteProperties(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        for (var i = info.Properties.Count - 1; i >= 0; i--)
        {
            if (info.Properties[i].AttributeProvider is MemberInfo member
                && member.IsDefined(typeof(ObsoleteAttribute), inherit: true))
                info.Properties.RemoveAt(i);
        }
    }

    /// <summary>
    /// Вычисляемые свойства (только get, у типа есть конструктор без параметров) в контракт не
    /// входят: их нет ни в файле, ни в схеме, выводимой из контракта.
    /// </summary>
    private static void DropComputedProperties(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object || info.CreateObject == null) return;
        for (var i = info.Properties.Count - 1; i >= 0; i--)
        {
            if (info.Properties[i].Set == null)
                info.Properties.RemoveAt(i);
        }
    }

    /// <summary>
    /// Конфиг корабля закрыт: каждое поле обязано присутствовать (кроме необязательного
    /// assemblyProfile и, в сборочном файле, агрегатов профиля).
    /// </summary>
    private static void RequireShipMembers(JsonTypeInfo info, bool shipAssembly)
    {
        if (info.Kind != JsonTypeInfoKind.Object || info.Type.Namespace != typeof(ALRALOR.Shared.Ships.ShipConfig).Namespace)
            return;
        foreach (var property in info.Properties)
        {
            if (property.PropertyType == typeof(ALRALOR.Shared.Ships.ShipAssemblyProfileReference)) continue;
            if (shipAssembly && AssemblyAggregates.Contains(property.Name)) continue;
            property.IsRequired = true;
        }
    }

    /// <summary>Отсутствующая среда сектора не пишется: явный null при чтении отвергается.</summary>
    private static void OmitAbsentEnvironment(JsonTypeInfo info)
    {
        if (info.Type != typeof(SectorConfigData)) return;
        foreach (var property in info.Properties)
        {
            if (property.PropertyType == typeof(SectorEnvironmentConfig))
                property.ShouldSerialize = static (_, value) => value is not null;
            // No resource-zone mappings, null or empty, is written as no node at all.
            else if (property.PropertyType == typeof(ResourceAreaZoneConfig[]))
                property.ShouldSerialize = static (_, value) => value is ResourceAreaZoneConfig[] { Length: > 0 };
        }
    }

    private static void AddFieldPolymorphism(JsonTypeInfo info)
    {
        (Type, string)[]? derived = null;
        if (info.Type == typeof(FieldShape))
            derived = new[] { (typeof(CircleShape), "Circle"), (typeof(AnnulusShape), "Annulus"),
                (typeof(EllipseShape), "Ellipse"), (typeof(StripShape), "Strip") };
        else if (info.Type == typeof(FieldDrift))
            derived = new[] { (typeof(StaticDrift), "Static"), (typeof(HarmonicTranslation), "HarmonicTranslation") };
        else if (info.Type == typeof(FieldPayload))
            derived = new[] { (typeof(ThermalPayload), "Thermal"), (typeof(SolarWindPayload), "SolarWind"),
                (typeof(ResistancePayload), "Resistance"), (typeof(DustPayload), "Dust"),
                (typeof(EmStormPayload), "EmStorm"), (typeof(ResourceAreaPayload), "ResourceArea") };
        else if (info.Type == typeof(FieldInstancePayload))
            derived = new[] { (typeof(DustInstancePayload), "Dust"), (typeof(EmStormInstancePayload), "EmStorm"),
                (typeof(ResourceAreaInstancePayload), "ResourceArea") };
        if (derived == null) return;
        var polymorphism = new JsonPolymorphismOptions
        {
            TypeDiscriminatorPropertyName = KindProperty,
            UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
            IgnoreUnrecognizedTypeDiscriminators = false,
        };
        foreach (var (type, discriminator) in derived)
            polymorphism.DerivedTypes.Add(new JsonDerivedType(type, discriminator));
        info.PolymorphismOptions = polymorphism;
    }
}

/// <summary>Vector2 конфигов: закрытый объект {"x","y"}; оба поля обязательны и конечны.</summary>
public sealed class Vector2JsonConverter : JsonConverter<Vector2>
{
    public override Vector2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Vector2: expected an object {\"x\",\"y\"}.");
        float? x = null, y = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                if (x is null || y is null)
                    throw new JsonException("Vector2: both \"x\" and \"y\" are required.");
                return new Vector2(x.Value, y.Value);
            }
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Vector2: expected a member name.");
            var name = reader.GetString();
            if (!reader.Read() || reader.TokenType != JsonTokenType.Number)
                throw new JsonException($"Vector2: \"{name}\" must be a number.");
            var value = reader.GetSingle();
            if (!float.IsFinite(value))
                throw new JsonException($"Vector2: \"{name}\" must be finite.");
            switch (name)
            {
                case "x" when x is null: x = value; break;
                case "y" when y is null: y = value; break;
                case "x" or "y": throw new JsonException($"Vector2: duplicate \"{name}\".");
                default: throw new JsonException($"Vector2: unknown member \"{name}\".");
            }
        }
        throw new JsonException("Vector2: incomplete object.");
    }

    public override void Write(Utf8JsonWriter writer, Vector2 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteEndObject();
    }
}
