using System;
using System.IO;
using DraviDor;
using UnityEngine;

// The host's part: load the default component library and the spatial_atlas stylesheet, generate a
// house, validate and build it under a root, then print the counts, warnings and the blueprint.
static class Example
{
    static T Load<T>(string file) where T : ScriptableObject
    {
        T asset = ScriptableObject.CreateInstance<T>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", file)), asset);
        return asset;
    }

    static void Main()
    {
        var library = Load<ComponentLibrary>("default_library.json");
        var stylesheet = Load<Stylesheet>("spatial_atlas.json");
        var root = new GameObject("BuildRoot").transform;

        var bp = FactoryRegistry.Get("house").Generate(null);
        var resolver = new SpatialResolver(root, library, stylesheet);
        var validation = BlueprintValidator.Validate(bp, resolver.TypeResolver);
        Console.WriteLine($"Validated '{bp.Name}': {validation.ErrorCount} errors, {validation.WarningCount} warnings");
        foreach (var issue in validation.Issues)
            Console.WriteLine($"  {issue.Severity} [{issue.ComponentIndex}] {issue.Field}: {issue.Message}");

        var result = new BlueprintBuilder(resolver, root).Build(bp);
        Console.WriteLine($"Built {bp.Components.Count} components: {result.ObjectCount} objects, {result.Warnings.Count} warnings");
        foreach (var warning in result.Warnings)
            Console.WriteLine("  " + warning);

        Console.WriteLine();
        Console.Write(BlueprintSerializer.ToYaml(bp));
    }
}
