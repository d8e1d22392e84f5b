/*
 * Three ways to copy an object graph. Clone walks fields by reflection, CloneDeep delegates to the
 * DeepCloner library's DeepClone and is the one the cache proxy uses, and BinaryDeepClone
 * round-trips through System.Text.Json. All three return default for null input.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Force.DeepCloner;

namespace CacheManager.Extensions;

public static class DeepCloner
{
    public static T? Clone<T>(this T? source)
    {
        if(source is null)
            return default;

        // visited is keyed by reference, not Equals, so each original is copied once, and shared
        // or cyclic references point to the same copy.
        var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        return (T?)CloneInternal(source, visited);
    }

    public static T? CloneDeep<T>(this T? source)
    {
        if(source is null)
            return default;
            
        return source.DeepClone();
    }

    public static T? BinaryDeepClone<T>(this T? obj)
    {
        if(obj is null)
        {
            return default;
        }

        using var memory = new MemoryStream();
        // Only what System.Text.Json writes with default options survives, mainly public
        // properties.
        JsonSerializer.Serialize(memory, obj);
        memory.Position = 0;
        return JsonSerializer.Deserialize<T>(memory);
    }

    private static object? CloneInternal(object? obj, Dictionary<object, object> visited)
    {
        if(obj is null)
            return null;

        var objType = obj.GetType();
        if(objType.IsPrimitive || objType == typeof(string) || objType.IsEnum)
            return obj;

        if(visited.TryGetValue(obj, out var existing))
            return existing;

        if(objType.IsArray)
        {
            var elementType = objType.GetElementType()!;
            var array       = (Array)obj;
            int length      = array.Length;
            var clonedArray = Array.CreateInstance(elementType, length);
            visited[obj] = clonedArray;

            for(int i = 0; i < length; i++)
                clonedArray.SetValue(CloneInternal(array.GetValue(i), visited), i);

            return clonedArray;
        }

        var clone = RuntimeHelpers.GetUninitializedObject(objType);
        // The clone is registered before its fields are copied, so a cycle back to this object
        // stops at the lookup above. GetUninitializedObject runs no constructor, and every field,
        // readonly ones included, is set from the original.
        visited[obj] = clone;

        // clone private+public instance fields, including those declared on base types
        for(var current = objType; current != null && current != typeof(object); current = current.BaseType)
        {
            var fields = current.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach(var field in fields)
            {
                var originalValue = field.GetValue(obj);
                var clonedValue   = CloneInternal(originalValue, visited);
                field.SetValue(clone, clonedValue);
            }
        }

        return clone;
    }
}
