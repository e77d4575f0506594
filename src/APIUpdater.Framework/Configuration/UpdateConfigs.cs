using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    // One class a kind of configuration line. ForceUpdateRound: another pass is run after the update applied.

    public class MoveToNamespaceConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public string Target { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class TypeReferenceUpdateConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public TypeReferenceSpec Target { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class MemberReferenceReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public MemberReferenceSpec Target { get; set; }

        public bool ForceUpdateRound { get; set; }

        /// <summary>
        /// Whether the target keeps the source's declaring type, so that only the member's name changes.
        /// </summary>
        public bool IsSimpleNameReplacement()
        {
            return Target.DeclaringType.Matches(Source.DeclaringType);
        }

        public override string ToString()
        {
            return Source + " -> " + Target;
        }
    }

    public class MethodRetargetConfig : MemberReferenceReplacementConfig
    {
        /// <summary>
        /// The index of the argument that becomes the call's target.
        /// </summary>
        public int ArgumentToReplace { get; set; }
    }

    public class PropertyReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        /// <summary>
        /// The component type the property is replaced by a GetComponent call of.
        /// </summary>
        public string PropertyType { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class StringBasedMethodReplacerConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class MemberReferenceRemovalConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class MethodSignatureChangeConfig
    {
        public MemberReferenceSpec Source { get; set; }

        /// <summary>
        /// The indexes of the arguments removed.
        /// </summary>
        public IList<int> Removals { get; set; }

        public bool ForceUpdateRound { get; set; }
    }
}
