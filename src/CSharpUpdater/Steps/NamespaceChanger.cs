using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpUpdater.Extensions;

namespace CSharpUpdater.Steps
{
  /// <summary>
  /// This is a C# specific step that allows to update fully-qualified type names by modifying any namespace
  /// references.  
  /// </summary>
  class NamespaceChanger : UpdaterASTVisitorBase
  {
    #region Private fields

    /// <summary>
    /// Namespaces of non-aliased usings in this file. An entry is dropped as soon as a resolved
    /// type from that namespace is seen.
    /// </summary>
    IDictionary<string, List<UsingDirectiveSyntax>> unusedNamespace = new Dictionary<string, List<UsingDirectiveSyntax>>();
    /// <summary>
    /// Source namespaces of applied or already-applied moves. Only their usings are candidates for
    /// removal.
    /// </summary>
    ISet<string> movedFromNamespaces = new HashSet<string>();
    /// <summary>
    /// Alias name to its directive. It is filled while usings are visited, before the body
    /// references that consult it.
    /// </summary>
    IDictionary<string, UsingDirectiveSyntax> aliasedTypes = new Dictionary<string, UsingDirectiveSyntax>();
    ISet<UsingDirectiveSyntax> aliasToBeRemoved = new HashSet<UsingDirectiveSyntax>();
    IDictionary<UsingDirectiveSyntax, string> aliasToUpdate = new Dictionary<UsingDirectiveSyntax, string>();

    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="NamespaceChanger"/> class.
    /// </summary>
    /// <param name="updateContext">Context in which the update takes place.</param>
    public NamespaceChanger(CSharpUpdaterContext updateContext)
      : base(updateContext)
    {
    }
    #endregion

    #region Visitor impl
    /// <summary>
    /// <para>
    /// Handles <see cref="UsingDirectiveSyntax"/> nodes.
    /// </para>
    /// <para>
    /// Because namespaces can be now referenced as aliased types we need to visit all the usings in
    /// order to create the corresponding list of aliases.
    /// </para>
    /// <para>
    /// In addition all using directives that are defined in the current file
    /// will be candidates for removal in the case if the namespace in them is not used any more
    /// due to the move.
    /// </para>
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitUsingDirective(UsingDirectiveSyntax node)
    {
      // create alias list
      if (node.Alias != null)
      {
        // Dictionary.Add throws if two alias directives declare the same name.
        aliasedTypes.Add(node.Alias.Name.Identifier.Text, node);
        // The alias target is itself a type or namespace reference that may need moving.
        node.Name.Accept(this);
      }
      // keep record of all the unused namespaces (after the move we will be able to remove them if unused)  
      else
      {
        var ns = node.Name.ToString();
        List<UsingDirectiveSyntax> usings;
        if (!unusedNamespace.TryGetValue(ns, out usings))
        {
          usings = new List<UsingDirectiveSyntax>();
          unusedNamespace.Add(ns, usings);
        }
        usings.Add(node);

        // nothing more to do
        base.VisitUsingDirective(node);
      }
    }

    /// <summary>
    /// Handles <see cref="CompilationUnitSyntax"/> nodes.
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitCompilationUnit(CompilationUnitSyntax node)
    {
      // All usages must be collected before deciding which usings are orphaned, so the base visit
      // has to run first.
      base.VisitCompilationUnit(node);

      // if we moved some namespace at all we shall try to clean up the orphaned ones
      foreach (var namespaces in unusedNamespace.Where(nsPair => movedFromNamespaces.Contains(nsPair.Key)))
      {
        foreach (var u in namespaces.Value)
        {
          UpdateCollector.Remove(u.AsSourceRange());
        }
      }

      // now cleanup aliases
      foreach (var alias in aliasToBeRemoved)
      {
        UpdateCollector.Remove(alias.AsSourceRange());
      }

      foreach (var aliastoUpdate in aliasToUpdate)
      {
        // Only the name after "=" is replaced, so the alias keeps its name and its usages stay
        // valid.
        UpdateCollector.Replace(aliastoUpdate.Key.Name.AsSourceRange(),
          aliastoUpdate.Value);
      }
    }

    /// <summary>
    /// Handles <see cref="IdentifierNameSyntax"/> nodes.
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitIdentifierName(IdentifierNameSyntax node)
    {
      // self check by actually only adding whatever we move (to start with...)
      CollectNamespaceUsage(node);

      // A simple name only gets the target namespace inserted in front, so its own text is left
      // untouched.
      MoveToNamespaceIfNeeded(node, node.Identifier.Text, true);
    }

    /// <summary>
    /// Handles <see cref="QualifiedNameSyntax"/> nodes.
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitQualifiedName(QualifiedNameSyntax node)
    {
      // self check by actually only adding whatever we move (to start with...)
      CollectNamespaceUsage(node);

      // Children are visited only when nothing was replaced, to avoid a second, overlapping edit
      // inside the replaced range.
      if (!MoveToNamespaceIfNeeded(node, node.Left + "." + node.Right.Identifier.ValueText))
        base.VisitQualifiedName(node);
    }

    /// <summary>
    /// Handles <see cref="MemberAccessExpressionSyntax"/> nodes.
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
      // self check by actually only adding whatever we move (to start with...)
      CollectNamespaceUsage(node);

      // if the semantic info says we do not need to update at all quit this path
      if(!CandidateExpressionEvaluator.HasPotentialTypeReferenceToUpdate(node, GetSemanticModel(node.SyntaxTree)))
      {
        // The reference needs no edit, but it may already point at the target from an earlier
        // pass, and its source namespace still has to be recorded.
        EnsureTypeWillBeProcessedInOrphanedNamespacesCleanup(node);
        return;
      }
      if (!MoveToNamespaceIfNeeded(node.Expression, node.Expression.ToString()))
      {
        // proceed further is needed
        node.Expression.Accept(this);
        // Type arguments of a generic member name would otherwise never be visited.
        if (node.Name is GenericNameSyntax)
        {
          // some configs can be provided for a generic type itself rather its parameter
          node.Name.Accept(this);
        }
      }
    }

    /// <summary>
    /// Handles <see cref="GenericNameSyntax"/> nodes.
    /// </summary>
    /// <param name="node">Node being visited.</param>
    public override void VisitGenericName(GenericNameSyntax node)
    {
      // Only the type arguments are visited. The generic identifier itself is handled by its
      // qualified or member-access parent.
      CollectNamespaceUsage(node);

      // some configs can be provided both for a generic type and its parameters
      foreach (var a in node.TypeArgumentList.Arguments)
      {
        a.Accept(this);
      }
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Performs updating of a type reference if possible. 
    /// </summary>
    /// <param name="candidateNode">Candidate node to be processed.</param>
    /// <param name="candidateName">Candidate name to seek a configuration for</param>
    /// <param name="isSimpleTypeName">A flag says that a node has a simple type name replacement should be only made 
    /// if there is no update clash.</param>
    /// <returns>True if the node has been updated, false otherwise.</returns>
    private bool MoveToNamespaceIfNeeded(ExpressionSyntax candidateNode, string candidateName, bool isSimpleTypeName = false)
    {
      // quick check to decide if this node needs handling
      var namespaceChange = LookupUpdaterConfigFor(candidateNode, candidateName);
      if (namespaceChange?.Config == null)
      {
        return false;
      }

      // A clash also covers a reference that already resolves into the target namespace. That case
      // records cleanup and makes no edit.
      if (HasTypeNameClash(candidateNode, namespaceChange.Config)) return false;

      // A true result means the alias directive itself will be rewritten, so this reference stays
      // as written.
      if (HandleAlias(candidateNode, namespaceChange)) return true;

      if (isSimpleTypeName)
      {
        // insert the full namespace that has been configured for the update
        UpdateCollector.Insert(candidateNode.AsSourceRange().Start, namespaceChange.Config.Target + ".");
      }
      else
      {       
        // For "Ns.Gen<T>" the range ends at "Gen", so "<T>" is kept and visited separately.
        var genericName = (candidateNode as QualifiedNameSyntax)?.Right as GenericNameSyntax; // its type arguments stay
        UpdateCollector.Replace(genericName == null ? candidateNode.AsSourceRange() : candidateNode.AsSourceRangeWithExplicitEndLocation(genericName.Identifier), namespaceChange.Replacement);
      }
      // report moving from this namespace as some namespaces could be now orphaned after the move
      movedFromNamespaces.Add(namespaceChange.Config.Source.Namespace);

      // Some moves need another full round before dependent steps can see them.
      RequiresAnotherPass |= namespaceChange.Config.ForceUpdateRound;
      UpdaterContext.State |= APIUpdater.Framework.Core.APIUpdaterState.ChangedStateTransient;
      return true;
    }

    /// <summary>
    /// Filters out node and update configuration that CANNOT be processed.
    /// </summary>
    /// <param name="candidateNode">The candidate node.</param>
    /// <param name="candidateName">Candidate name to seek a configuration for</param>
    /// <returns></returns>
    private NamespaceChangeMixin LookupUpdaterConfigFor(ExpressionSyntax candidateNode, string candidateName)
    {
      // simple type references should be skipped while processing
      // ALL aliased types - all the case when replacement is done through aliases only happen next
      if (IsAliasedTypeSimpleReference(candidateNode))
      {
        // A bare alias name is not a type to move. Its qualified usages are handled through
        // HandleAlias instead.
        return null;
      }

      // attributes can be applied without their "Attribute" suffix
      if(candidateNode.Parent.IsKind(SyntaxKind.Attribute) && !candidateName.EndsWith("Attribute") )
      {
        candidateName += "Attribute";
      }

      // configuration for explicit change is required first
      return new NamespaceChangeMixin(candidateName, aliasedTypes, Configuration.MoveToNamespace);
    }

    /// <summary>
    /// Some refactorings reduce number of namespace usage in the types and, as a result, cause
    /// some <see cref="UsingDirectiveSyntax"/> nodes to be removed (after the additional pass).
    /// 
    /// Situation is complicated further when we also change the underlying assembly name (because
    /// types are provided from different dlls).
    /// 
    /// The issue here is that because assembly change and the <see cref="UsingDirectiveSyntax"/>
    /// orphaning happen on different passes straight cleanup described in previous section
    /// does not happen as we do not have the assembly info on the previous pass then.
    /// 
    /// This method is about dealing with this situation. The types in the namespaces that are 
    /// part of the complete namespace replacement are registered for rename.
    /// </summary>
    /// <param name="node">Member access expression node (can be a type name itself or with namespace).</param>
    private void EnsureTypeWillBeProcessedInOrphanedNamespacesCleanup(MemberAccessExpressionSyntax node)
    {
      var namespaceChange = LookupUpdaterConfigFor(node.Expression, node.Expression.ToString());
      if (namespaceChange?.Config == null) return;

      var typeSymbolInfo = TypeSymbolInfoFor(node);
      // The symbol already lives in the target, so an earlier pass moved it, and the old using may
      // now be orphaned.
      if (typeSymbolInfo.Symbol != null && typeSymbolInfo.Symbol.ContainingNamespace.ToDisplayString() == namespaceChange.Config.Target)
      {
        movedFromNamespaces.Add(namespaceChange.Config.Source.Namespace);
      }
    }

    /// <summary>
    /// Handles the situation when the <see cref="ExpressionSyntax"/> node required update from 
    /// <see cref="NamespaceChanger"/> is <see cref="AliasQualifiedNameSyntax"/> or a simple type
    /// that was originally created with the <see cref="AliasQualifiedNameSyntax"/> declared for
    /// its namespace.
    /// </summary>
    /// <param name="typeNode">Node being analyzed.</param>
    /// <param name="updateToBeApplied">The namespace update to be applied.</param>
    /// <returns>True if alias has been spotted.</returns>
    private bool HandleAlias(ExpressionSyntax typeNode, NamespaceChangeMixin updateToBeApplied)
    {
      // we only search for the root alias at this stage so if it has not been identified
      // this node had no alias affiliation
      if (updateToBeApplied.RootAlias == null) return false;

      // These are the outermost qualified names in the file whose leftmost part is this alias,
      // meaning every type reached through the alias.
      var identifiersByName = typeNode.SyntaxTree.GetRoot().DescendantNodes().OfType<IdentifierNameSyntax>()
        .Where(i => i.Identifier.Text == updateToBeApplied.RootAlias.Alias.Name.Identifier.Text)
        .Where(id => (id.Parent as QualifiedNameSyntax)?.Left == id).Select(id => id.Ancestors().OfType<QualifiedNameSyntax>().Last())
        .Distinct(IdentifierComparer.Instance);


      // we need to decide what the target namespace for all identifiers is going to be
      // we cannot do a mix / match as we need to remove aliases otherwise
      // let us see what the targets for all the identifier nodes are usinf namespace change configuration
      var targetNamespaces = identifiersByName.Select(mae => new NamespaceChangeMixin(mae.Right.Identifier.Text, aliasedTypes, Configuration.MoveToNamespace)?.Config?.Target).Where(target => target != null);

      // nothing to do unless every identifier has a target
      if (targetNamespaces.Count() != identifiersByName.Count()) return false;


      // do we have a common targte namespace
      bool shouldUpdateAliasNamespace = targetNamespaces.Distinct().Count() == 1;
      if (shouldUpdateAliasNamespace)
      {
       
        // The indexer overwrites, so repeated visits of usages of the same alias store one entry.
        aliasToUpdate[updateToBeApplied.RootAlias] = targetNamespaces.First();
      }
      else
      {
        aliasToBeRemoved.Add(updateToBeApplied.RootAlias);
      }

      return shouldUpdateAliasNamespace;
    }

    private bool IsAliasedTypeSimpleReference(ExpressionSyntax typeNode)
    {
      var id = typeNode as IdentifierNameSyntax;
      return id != null && aliasedTypes.ContainsKey(id.Identifier.Text);
    }

    /// <summary>
    /// Namespace removal code is based on the analysis of the compilations semantic model.
    /// Unfortunatley <see cref="TextTransform"/> does not move the text until it has been
    /// through a full cycle of other steps processing so the code would still see the
    /// <see cref="UsingDirectiveSyntax"/> usages. To deal with it we collect type info
    /// while we are dealing with usage to exclude  those from future handling.
    /// </summary>
    /// <param name="typeNode">Type name node to analyze.</param>
    private void CollectNamespaceUsage(ExpressionSyntax typeNode)
    {
      // no self checks needed if this is a name inside a using directive
      if (typeNode.FirstAncestorOrSelf<UsingDirectiveSyntax>() != null) return;
      var typeSymbolInfo = TypeSymbolInfoFor(typeNode);
      if (typeSymbolInfo.Symbol?.ContainingNamespace == null) return;

      var nsName = typeSymbolInfo.Symbol.ContainingNamespace.ToDisplayString();
      // we know we should not remove "unused namespaces
      if (unusedNamespace.ContainsKey(nsName))
        unusedNamespace.Remove(nsName);
    }

    /// <summary>
    /// Identifies cases where the update would result in name clashes prohibiting to compile the code.
    /// </summary>
    /// <param name="toBeResolved">The node to be resolved - to proceed further we need to be able to resolve types on both side here.</param>
    /// <param name="config">Namespace move config to apply.</param>
    /// <returns>True if after the change type names and namespaces would clash.</returns>
    private bool HasTypeNameClash(ExpressionSyntax toBeResolved, MoveToNamespaceConfig config)
    {
      var typeSymbolInfo = TypeSymbolInfoFor(toBeResolved);
      // An unresolved reference cannot be checked, so it does not block the update.
      if (typeSymbolInfo.Symbol == null && typeSymbolInfo.CandidateSymbols.Length == 0) return false;
      var resolution = typeSymbolInfo.Symbol ?? typeSymbolInfo.CandidateSymbols.FirstOrDefault();
      // Arrays are checked only when resolved unambiguously. Candidate symbols are never inspected
      // as arrays.
      var array = typeSymbolInfo.Symbol as IArrayTypeSymbol;
      if (array != null)
      {
        // we cannot really analyze arrays of unknown types
        if (array.ElementType.TypeKind == TypeKind.Unknown)
        {
          return false;
        }
        resolution = array.ElementType;
      }

      // Non-type symbols, such as namespaces or members, are not moved.
      if (resolution.Kind != SymbolKind.NamedType) return true;

      if (resolution.ContainingNamespace.ToDisplayString() == config.Target)
      {
        movedFromNamespaces.Add(config.Source.Namespace);
        return true;
      }

      // Types in the global namespace are reported by their bare name.
      var preExistingTypeFullName = resolution.ContainingNamespace != null && ! resolution.ContainingNamespace.IsGlobalNamespace ? resolution.ContainingNamespace.ToDisplayString() + "." + resolution.Name : resolution.Name;
      UpdaterContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}'.",
        resolution.Name, config.Target, preExistingTypeFullName, toBeResolved.PathAndLocation());
      return true;
    }
    #endregion

  }
}
