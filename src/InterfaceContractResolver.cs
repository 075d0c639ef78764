/*
 * Builds Json.NET contracts from an interface instead of the concrete type: each type is matched
 * to the first configured interface it can be assigned to, or kept as is when none fits. The pick
 * is cached per type, so only that interface's properties are written.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Midi
{
    public class InterfaceContractResolver : DefaultContractResolver
    {
        private readonly Type[] _interfaceTypes;
        private readonly ConcurrentDictionary<Type, Type> _typeToSerializeMap;

        public InterfaceContractResolver(params Type[] interfaceTypes)
        {
            _interfaceTypes = interfaceTypes;
            _typeToSerializeMap = new ConcurrentDictionary<Type, Type>();
        }

        protected override IList<JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            var typeOrInterface = _typeToSerializeMap.GetOrAdd(type, t => _interfaceTypes.FirstOrDefault(it => it.IsAssignableFrom(t)) ?? t);

            var properties = base.CreateProperties(typeOrInterface, memberSerialization);
            foreach (var property in properties)
            {
                // Clearing Ignored keeps members that are marked to be skipped, such as with
                // JsonIgnore, in the output.
                property.Ignored = false;
            }
            return properties;
        }
    }
}
