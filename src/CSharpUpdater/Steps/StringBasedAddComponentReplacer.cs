/*
 * Rewrites calls to configured string-based methods, such as an AddComponent that takes a
 * component name. Each matching call's name argument is read from a string literal or a const
 * field and looked up as a type. If found, the call becomes the generic form without the string
 * argument. Otherwise it is redirected to a runtime helper class that receives the receiver, a
 * source location and the name. Edits are queued on UpdateCollector, and RequiresAnotherPass is
 * raised when the matched config asks for another round.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Linq;
using CSharp = Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater.Steps
{
    internal class StringBasedAddComponentReplacer : UpdaterASTVisitorBase
    {
        public StringBasedAddComponentReplacer(CSharpUpdaterContext context)
            : base(context)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax invocationExpression)
        {
            // Visiting children first queues edits for invocations nested in the receiver or
            // argument before those of the outer call.
            base.VisitInvocationExpression(invocationExpression);

            var addComponentConfig = AddComponentReplacementConfigFor(invocationExpression);
            if (addComponentConfig == null)
                return;

            // Single throws unless the matched call has exactly one argument, the component name.
            var componentArg = invocationExpression.ArgumentList.Arguments.Single();

            var literalComponentName = TryResolveLiteralComponentName(componentArg);
            // A name that is not a compile-time constant cannot be resolved during the update, so
            // the call is routed to the runtime helper.
            if (literalComponentName == null)
                UpdateUnresolvableComponentType(invocationExpression, componentArg);
            else
            {
                MoveToNamespaceConfig namespaceChangeConfig;
                var resolvedComponentType = TryResolveComponentType(literalComponentName, out namespaceChangeConfig);

                if (resolvedComponentType == null)
                    UpdateUnresolvableComponentType(invocationExpression, componentArg);
                else
                {
                    UpdateResolvedComponentType(invocationExpression, resolvedComponentType, namespaceChangeConfig);

                    // The |= keeps a true set by an earlier match; a call taking the helper path
                    // never requests another round.
                    RequiresAnotherPass |= addComponentConfig.ForceUpdateRound;
                }
            }
        }

        /// <summary>
        /// Turns X.AddComponent("Rigidbody") into X.AddComponent&lt;Rigidbody&gt;(): the argument
        /// text is removed and the type argument is inserted at the opening parenthesis, just
        /// before it.
        /// </summary>
        private void UpdateResolvedComponentType(InvocationExpressionSyntax invocationExpression, ITypeSymbol resolvedComponentType, MoveToNamespaceConfig namespaceChangeConfig)
        {
            var tree = invocationExpression.SyntaxTree;
            var semanticModel = GetSemanticModel(tree);

            var useNamespace = namespaceChangeConfig != null;

            // With a move-to-namespace config the type is written under the target namespace;
            // otherwise it is qualified only as far as the file's usings and semantic model
            // require.
            var typeName = useNamespace
                ? $"{namespaceChangeConfig.Target}.{resolvedComponentType.Name}"
                : resolvedComponentType.Name.QualifyAsRequired(resolvedComponentType.ContainingNamespace.NamespaceNameOrNull(), Usings, semanticModel);

            UpdateCollector.Replace(invocationExpression.ArgumentList.Arguments.Single().AsSourceRange(), string.Empty);

            var start = invocationExpression.ArgumentList.DescendantTokens().FirstOrDefault(t => t.IsKind(CSharp.SyntaxKind.OpenParenToken)).GetLocation().GetLineSpan().StartLinePosition;
            // The +1 turns Roslyn's zero-based line and column into the one-based values
            // SourcePosition takes here.
            UpdateCollector.Insert(new SourcePosition(start.Line + 1, start.Character + 1), $"<{typeName}>");
        }

        /// <summary>
        /// Example: go.AddComponent(n) becomes Helper.AddComponent(go, "File.cs (3,5)", n), and a
        /// bare AddComponent(n) becomes Helper.AddComponent(this, "File.cs (3,5)", n), where Helper
        /// is RuntimeHelperClass.FullName.
        /// </summary>
        private void UpdateUnresolvableComponentType(InvocationExpressionSyntax invocationExpression, ArgumentSyntax componentArg)
        {
            var memberAccess = invocationExpression.Expression as MemberAccessExpressionSyntax;
            var callStartExpression = memberAccess != null
                ? memberAccess.Expression
                : invocationExpression.Expression;
            // Without a member access the call is on the implicit this, so a "." must follow the
            // helper name and "this" becomes the first argument; with one, the existing "." after
            // the receiver is reused.
            var insertThisReference = memberAccess == null;

            UpdateCollector.Insert(callStartExpression.AsSourcePosition(), ScriptUpdatingConstants.RuntimeHelperClass.FullName + (insertThisReference ? "." : ""));
            if (insertThisReference)
                UpdateCollector.Insert(componentArg.AsSourcePosition(), "this");
            else
                UpdateCollector.Move(callStartExpression.AsSourceRange(), componentArg.AsSourcePosition());

            var invocationLocation = invocationExpression.GetLocation().GetLineSpan();
            // The quoted location gives the call's path with one-based line and column; the
            // leading comma ends the receiver argument and the trailing one precedes the original
            // name.
            UpdateCollector.Insert(componentArg.AsSourcePosition(), $", \"{invocationLocation.Path} ({invocationLocation.StartLinePosition.Line + 1},{invocationLocation.StartLinePosition.Character + 1})\", ");
        }

        /// <summary>
        /// Search order: the name as written, under UnityEngine, under each using namespace, then a
        /// move-to-namespace entry whose source is the name, then one whose source is a using
        /// namespace plus the name. namespaceChangeConfig is non-null only when one of the last two
        /// steps matched, and the type can still be null there.
        /// </summary>
        private ITypeSymbol TryResolveComponentType(string literalComponentName, out MoveToNamespaceConfig namespaceChangeConfig)
        {
            namespaceChangeConfig = null;
            ITypeSymbol resolvedComponentType;

            resolvedComponentType = Compilation.FindTypeDeclarationByName(literalComponentName);
            if (resolvedComponentType != null)
                return resolvedComponentType;

            resolvedComponentType = Compilation.FindTypeDeclarationByName("UnityEngine." + literalComponentName);
            if (resolvedComponentType != null)
                return resolvedComponentType;

            var resolvedComponentTypeThroughUsingDeclarations = Usings.Select(ns => Compilation.FindTypeDeclarationByName(ns + "." + literalComponentName)).FirstOrDefault(r => r != null);
            if (resolvedComponentTypeThroughUsingDeclarations != null)
                return resolvedComponentTypeThroughUsingDeclarations;

            // Maybe, we have a move-to-namespace-directive that moves the component to a new namespace.
            namespaceChangeConfig = UpdaterContext.Configuration.MoveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == literalComponentName);
            if (namespaceChangeConfig != null)
            {
                // Only the last segment is kept, e.g. "Old.Ns.Foo" with target "New.Ns" is looked
                // up as "New.Ns.Foo".
                var rawComponentName = literalComponentName.Substring(literalComponentName.LastIndexOf('.') + 1);
                resolvedComponentType = Compilation.FindTypeDeclarationByName(namespaceChangeConfig.Target + "." + rawComponentName);
                return resolvedComponentType;
            }

            // Finally, maybe we're using an identifier that has been moved to a known namespace.
            foreach (var ns in Usings)
            {
                var toBeFound = ns + "." + literalComponentName;
                namespaceChangeConfig = UpdaterContext.Configuration.MoveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == toBeFound);
                if (namespaceChangeConfig != null)
                {
                    resolvedComponentType = Compilation.FindTypeDeclarationByName(namespaceChangeConfig.Target + "." + literalComponentName);
                    return resolvedComponentType;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the literal's ValueText, where escapes are already decoded, or a const field's
        /// value; any other expression yields null.
        /// </summary>
        private string TryResolveLiteralComponentName(ArgumentSyntax componentArg)
        {
            if (!componentArg.Expression.IsKind(CSharp.SyntaxKind.StringLiteralExpression))
            {
                var symbolInfo = SymbolInfoFor(componentArg.Expression);
                var componentArgField = symbolInfo.Symbol as IFieldSymbol;
                if (componentArgField != null && componentArgField.IsConst)
                {
                    return (string)componentArgField.ConstantValue;
                }
                return null;
            }
            var nameLiteralExpression = (LiteralExpressionSyntax)componentArg.Expression;
            return nameLiteralExpression.Token.ValueText;
        }

        /// <summary>
        /// A config is a candidate only if its member name occurs in the call expression's text,
        /// which keeps the semantic model from being queried for most calls. SingleOrDefault throws
        /// if two candidates match the same bound symbol.
        /// </summary>
        private StringBasedMethodReplacerConfig AddComponentReplacementConfigFor(InvocationExpressionSyntax invocationExpression)
        {
            var invocationAsString = invocationExpression.Expression.ToString();
            var candidates = Configuration.StringBasedMethodsToReplace.Where(sbm => invocationAsString.Contains(sbm.Source.MemberName));

            if (!candidates.Any())
                return null;

            var tree = invocationExpression.SyntaxTree;
            var semanticModel = GetSemanticModel(tree);

            var symbol = semanticModel.GetSymbolInfo(invocationExpression);
            if (symbol.Symbol == null)
                return null;

            var invocationMemberReferenceSpec = symbol.Symbol.AsMemberReferenceSpec();

            return candidates.SingleOrDefault(c => c.Source.Matches(invocationMemberReferenceSpec));
        }
    }
}
