/*
 * Converts the whole family save state to and from JSON with Newtonsoft.Json, using one shared
 * settings object. Type names are never read or written, and nesting is capped at 32 levels. For
 * the three save types, the custom resolver keeps only members backed by public instance fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace ZalvaTor;

internal static class FamilyJson
{
    internal static readonly IContractResolver Resolver = new FieldsResolver();
    private static readonly JsonSerializerSettings Settings = new() { ContractResolver = Resolver, TypeNameHandling = TypeNameHandling.None, MaxDepth = 32 };

    sealed class FieldsResolver : DefaultContractResolver
    {
        /// <summary>
        /// For FamilyState, Person and HouseholdSite, a property survives only if a public instance
        /// field has its underlying name, which drops get/set properties. Every other type keeps
        /// the default list.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization serialization) =>
            base.CreateProperties(type, serialization).Where(p => (type != typeof(FamilyState) && type != typeof(Person) && type != typeof(HouseholdSite)) || type.GetField(p.UnderlyingName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public) != null).ToList();
    }
    public static string Write(FamilyState state, bool pretty = false) => JsonConvert.SerializeObject(state, pretty ? Formatting.Indented : Formatting.None, Settings);
    /// <summary>
    /// A JSON literal null deserialises to null, which is turned into an exception instead of an
    /// empty state.
    /// </summary>
    public static FamilyState Read(string json) => JsonConvert.DeserializeObject<FamilyState>(json, Settings) ?? throw new InvalidOperationException("Family save is empty.");
}
