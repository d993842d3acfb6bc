using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// A procedural generator that turns a few named parameters into a complete Blueprint.
    /// Name is the registry key; Description and Parameters describe it for tool discovery.
    /// </summary>
    public interface IFactory
    {
        string Name { get; }
        string Description { get; }
        IReadOnlyList<FactoryParam> Parameters { get; }

        /// <summary>Overrides may be null or partial; missing keys take the factory's defaults.</summary>
        Blueprint Generate(Dictionary<string, object> overrides);
    }

    public enum ParamType { Float, Int, String, Bool }

    /// <summary>
    /// Advertised parameter of a factory: type, default, and an optional numeric range or list of
    /// choices. It describes the parameter only; the factory applies its own limits.
    /// </summary>
    public class FactoryParam
    {
        public string Name { get; }
        public ParamType Type { get; }
        public object Default { get; }
        public string Description { get; }
        public float? Min { get; }
        public float? Max { get; }
        public string[] Choices { get; }

        public FactoryParam(string name, ParamType type, object defaultValue, string description,
            float? min = null, float? max = null, string[] choices = null)
        {
            Name = name;
            Type = type;
            Default = defaultValue;
            Description = description;
            Min = min;
            Max = max;
            Choices = choices;
        }
    }
}
