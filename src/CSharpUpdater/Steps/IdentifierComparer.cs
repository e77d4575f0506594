/*
 * Treats two qualified names as equal when their rightmost identifier text matches, so `A.B.Foo`
 * and `C.Foo` compare equal and hash alike. It is shared through the single Instance.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
  class IdentifierComparer : IEqualityComparer<QualifiedNameSyntax>
  {
    public static IdentifierComparer Instance = new IdentifierComparer();

    private IdentifierComparer()
    {
    }

    public bool Equals(QualifiedNameSyntax x, QualifiedNameSyntax y)
    {
      // Left-hand parts and any generic type arguments are ignored.
      return x.Right.Identifier.Text == y.Right.Identifier.Text;
    }

    public int GetHashCode(QualifiedNameSyntax obj)
    {
      return obj.Right.Identifier.Text.GetHashCode();
    }
  }
}
