using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A field, property, event or method as a configuration names it, or as built from a symbol.
    /// A method's <see cref="ParameterTypes"/> are null where any parameters do.
    /// </summary>
    public class MemberReferenceSpec
    {
        public enum ReferenceSubcomponent
        {
            MemberName
        }

        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec returnType, bool isMethod, params TypeReferenceSpec[] parameterTypes)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ReturnType = returnType;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes;
        }

        public TypeReferenceSpec DeclaringType { get; }

        public string MemberName { get; }

        public TypeReferenceSpec ReturnType { get; }

        public bool IsMethod { get; }

        public IEnumerable<TypeReferenceSpec> ParameterTypes { get; }

        public IList<string> GenericArguments { get; set; }

        public bool IsWildcard(ReferenceSubcomponent subcomponent)
        {
            return subcomponent == ReferenceSubcomponent.MemberName && MemberName == "*";
        }

        /// <summary>
        /// Whether the actual member is the one this spec names; its return type and generic arguments count only where this spec gives them.
        /// </summary>
        public bool Matches(MemberReferenceSpec actual)
        {
            return actual != null
                && MemberName == actual.MemberName
                && IsMethod == actual.IsMethod
                && DeclaringType.Matches(actual.DeclaringType)
                && (ReturnType == null || ReturnType.Matches(actual.ReturnType))
                && (ParameterTypes == null || (ParameterTypes.Count() == actual.ParameterTypes.Count() && ParameterTypes.Zip(actual.ParameterTypes, (expected, parameter) => expected.Matches(parameter)).All(matches => matches)))
                && (GenericArguments == null || GenericArguments.SequenceEqual(actual.GenericArguments ?? new string[0]));
        }

        public override string ToString()
        {
            if (!IsMethod)
                return DeclaringType + "::" + MemberName;
            return DeclaringType + "::" + MemberName + "(" + (ParameterTypes == null ? "*" : string.Join(",", ParameterTypes)) + ")";
        }
    }
}
