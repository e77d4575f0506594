using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A type as a configuration names it, or as built from a symbol. A nested type has no namespace of its own:
    /// its <see cref="DeclaringType"/> has it. An <see cref="EntityName"/> "*" stands for any type.
    /// </summary>
    public class TypeReferenceSpec
    {
        [Flags]
        public enum TypeSubcomponent
        {
            SkipGenericParametersFromGenericTypes = 1
        }

        private readonly string assembly;

        public TypeReferenceSpec(string assembly, string @namespace, string name)
        {
            this.assembly = assembly;
            Namespace = @namespace;
            EntityName = name;
        }

        public string Namespace { get; }

        public string EntityName { get; }

        public TypeReferenceSpec DeclaringType { get; set; }

        public IList<string> GenericArguments { get; set; }

        public bool IsArray { get; set; }

        public bool IsRef { get; set; }

        public string DeclaredNamespace
        {
            get { return DeclaringType == null ? Namespace : DeclaringType.DeclaredNamespace; }
        }

        public string TypeQualifiedName
        {
            get { return DeclaringType == null ? EntityName : DeclaringType.TypeQualifiedName + "/" + EntityName; }
        }

        public string QualifiedName
        {
            get { return string.IsNullOrEmpty(DeclaredNamespace) ? TypeQualifiedName : DeclaredNamespace + "." + TypeQualifiedName; }
        }

        public string FullyQualifiedName
        {
            get { return assembly == null ? ToString() : "[" + assembly + "]" + ToString(); }
        }

        /// <summary>
        /// Whether the actual type is the one this spec names; generic arguments count only where this spec gives them.
        /// </summary>
        public bool Matches(TypeReferenceSpec actual)
        {
            if (EntityName == "*")
                return true;

            return actual != null
                && EntityName == actual.EntityName
                && (Namespace ?? string.Empty) == (actual.Namespace ?? string.Empty)
                && (DeclaringType == null ? actual.DeclaringType == null : DeclaringType.Matches(actual.DeclaringType))
                && IsArray == actual.IsArray
                && IsRef == actual.IsRef
                && (GenericArguments == null || GenericArguments.SequenceEqual(actual.GenericArguments ?? new string[0]));
        }

        /// <summary>
        /// The type's name within its namespace (Outer/Inner), with its generic arguments unless they are skipped.
        /// </summary>
        public string ToString(TypeSubcomponent skipped)
        {
            if (skipped.HasFlag(TypeSubcomponent.SkipGenericParametersFromGenericTypes) || GenericArguments == null || GenericArguments.Count == 0)
                return TypeQualifiedName;
            return TypeQualifiedName + "<" + string.Join(",", GenericArguments) + ">";
        }

        public override string ToString()
        {
            return QualifiedName + (IsArray ? "[]" : string.Empty) + (IsRef ? "&" : string.Empty);
        }
    }
}
