/*
 * Finds the tool classes of an assembly and describes each one by the attribute's name and
 * description plus a JSON schema built from its input type. A class is described only when it is
 * concrete, carries the attribute and implements the generic tool interface. The invoker also
 * calls InputTypeOf, to pick the type it deserializes call arguments into.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aldania.Framework.Infrastructure.Mcp;

/// <summary>
/// Finds the <see cref="McpToolAttribute"/> classes of an assembly and describes them, with an input schema made
/// from the public (string) properties of their input type (camelCase names).
/// </summary>
public sealed class McpToolLoader
{
    /// <summary>
    /// The results are produced lazily, and duplicate tool names are not checked here.
    /// </summary>
    public IEnumerable<McpToolDescriptor> DiscoverTools(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
        {
            if (type.GetCustomAttribute<McpToolAttribute>() is { } tool && InputTypeOf(type) is { } input)
            {
                yield return new McpToolDescriptor(tool.Name, tool.Description, SchemaOf(input), type);
            }
        }
    }

    /// <summary>
    /// If a class implements several IMcpTool&lt;&gt; types, the first one GetInterfaces lists
    /// decides its input type.
    /// </summary>
    internal static Type? InputTypeOf(Type toolType) =>
        toolType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IMcpTool<>))?.GetGenericArguments()[0];

    private static JsonElement SchemaOf(Type input)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var property in input.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var name = JsonNamingPolicy.CamelCase.ConvertName(property.Name);
            // Each property is declared a string whatever its .NET type, so a property named
            // FilePath becomes "filePath": {"type":"string"}.
            var schema = new JsonObject { ["type"] = "string" };
            var attribute = property.GetCustomAttribute<McpToolInputAttribute>();
            if (!string.IsNullOrEmpty(attribute?.Description))
            {
                schema["description"] = attribute.Description;
            }
            properties[name] = schema;
            // When no property is marked required, the schema still carries an empty required
            // array.
            if (attribute?.Required == true)
            {
                required.Add(name);
            }
        }

        return JsonSerializer.SerializeToElement(new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required });
    }
}
