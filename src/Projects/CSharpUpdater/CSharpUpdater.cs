using System;
using System.IO;
using System.Collections.Immutable;
using APIUpdater.Framework.Core.Helpers;
using APIUpdater.Framework.PathProvider;
using APIUpdater.Framework.Steps;
using CSharpUpdater.Steps;

namespace CSharpUpdater
{
    public class CSharpUpdater : AbstractUpdater
    {
        public static int Main(string[] args)
        {
            return ExecuteUpdater(args, new CSharpUpdater());
        }

        protected override ImmutableArray<Type> SortedUpdateSteps
        {
            get
            {
                return ImmutableArray.Create<Type>(
                    typeof(TypeReferenceRemover),
                    typeof(TypeReferenceReplacementStep),
                    typeof(MemberReferenceRemover),
                    typeof(MemberReferenceRenamer),
                    typeof(MemberReferenceReplacer),
                    typeof(MethodInvocationParameterInjection)
                    );
            }
        }
    }
}
