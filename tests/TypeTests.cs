/*
 * Tests two kinds of rules through whole runs: moving a type to another namespace, and replacing
 * one type with another. The cases cover qualified names, creations, using aliases, attributes
 * written without their suffix, and generic and nested types. A moved name that would clash with a
 * type already in the script is left as it is and only logged.
 */
using Xunit;

namespace CSharpUpdater.Tests
{
    public class NamespaceChangerTests
    {
        /// <summary>
        /// Ends in a newline so further rules can be appended after it.
        /// </summary>
        private const string MovePlayable = "MoveToNamespace UnityEngine.Experimental.Director.Playable -> UnityEngine.Playables\n";

        [Fact]
        public void AQualifiedNameAndItsCreationMoveToTheNewNamespace()
        {
            // The first rule names DirectorKit, so only the second rule, for Director, applies
            // here.
            var run = Updater.Update("MoveToNamespace UnityEngine.Experimental.DirectorKit.Playable -> UnityEngine.Timeline\n" + MovePlayable, "class M { UnityEngine.Experimental.Director.Playable p = new UnityEngine.Experimental.Director.Playable(); }");

            Assert.Equal("class M { UnityEngine.Playables.Playable p = new UnityEngine.Playables.Playable(); }", run.Text);
        }

        [Fact]
        public void AnAliasFollowsItsTypesToOneNamespaceAndIsRemovedWhenTheyGoToSeveral()
        {
            var oneTarget = Updater.Update(MovePlayable, "using D = UnityEngine.Experimental.Director;\nclass M { D.Playable p; }");
            var twoTargets = Updater.Update(MovePlayable + "MoveToNamespace UnityEngine.Experimental.Director.FrameData -> UnityEngine.Timeline",
                "using D = UnityEngine.Experimental.Director;\nclass M { D.Playable p; D.FrameData f; }");

            // With one target namespace the alias is retargeted. With two, the alias directive is
            // removed, leaving its newline, and every use is written out in full.
            Assert.Equal("using D = UnityEngine.Playables;\nclass M { D.Playable p; }", oneTarget.Text);
            Assert.Equal("\nclass M { UnityEngine.Playables.Playable p; UnityEngine.Timeline.FrameData f; }", twoTargets.Text);
        }

        [Fact]
        public void AnAttributeIsFoundWithoutItsSuffix()
        {
            var run = Updater.Update("MoveToNamespace Game.Legacy.OldAttribute -> Game.Modern",
                "using Game.Legacy;\n[Old] class M {}\nnamespace Game.Modern { class OldAttribute : System.Attribute {} }");

            // The using for the old namespace goes, and the attribute keeps its short form Old
            // under the new namespace.
            Assert.Equal("\n[Game.Modern.Old] class M {}\nnamespace Game.Modern { class OldAttribute : System.Attribute {} }", run.Text);
        }

        [Fact]
        public void AGenericTypeKeepsItsArgumentsAndItsNamespaceInUse()
        {
            var run = Updater.Start("MoveToNamespace Game.Legacy.Box -> Game.Modern", "", true,
                ("Game.cs", "namespace Game.Modern { class Box<T> {} }\nnamespace Game.Legacy { class Crate<T> {} }"),
                ("M.cs", "using Game.Legacy;\nclass M { Crate<int> a; Game.Legacy.Box<int> b; }"));

            // Crate still comes from Game.Legacy, so that using stays; only Box<int> is
            // requalified, keeping its type argument.
            Assert.Equal("using Game.Legacy;\nclass M { Crate<int> a; Game.Modern.Box<int> b; }", run.Text);
        }

        [Fact]
        public void ANameThatWouldClashWithAnExistingTypeIsLeftAlone()
        {
            const string script = "using UnityEngine.Experimental.Director;\nclass M { Playable p; }\nclass Playable {}";

            var run = Updater.Update(MovePlayable, script);

            Assert.Equal(script, run.Text);
            // The Info message gives the clashing use at one-based row 2, column 11.
            Assert.Contains("Info: Skipping update because type 'Playable' (configured to be moved to 'UnityEngine.Playables.Playable') clashes with 'Playable' in 'M.cs (2,11)'.", run.Log);
        }
    }

    public class TypeReferenceReplacerTests
    {
        /// <summary>
        /// Old and new types are both declared, so the script compiles before and after the update.
        /// Outer/Inner in the rules is the nested-type form of Outer.Inner.
        /// </summary>
        private const string Game = "namespace Game { class OldMarkerAttribute : System.Attribute {} class NewMarkerAttribute : System.Attribute {} "
            + "class OldBox<T> {} class NewBox<T> {} class Outer { public class Inner {} public class Nested {} } }\n";

        [Fact]
        public void AQualifiedNameIsReplacedOnce()
        {
            // Runs without -force; the new name must not be replaced a second time.
            var run = Updater.Update("TypesToReplace UnityEngine.GUIText -> UnityEngine.UI.Text", "class M { UnityEngine.GUIText x; }", force: false);

            Assert.Equal("class M { UnityEngine.UI.Text x; }", run.Text);
        }

        [Fact]
        public void AttributesGenericAndNestedTypesAreReplaced()
        {
            var run = Updater.Start("TypesToReplace Game.OldMarkerAttribute -> Game.NewMarkerAttribute\nTypesToReplace Game.OldBox -> Game.NewBox\n"
                + "TypesToReplace Game.Outer/Inner -> Game.Outer/Nested", "", true, ("Game.cs", Game),
                ("M.cs", "using Game;\n[OldMarker, OldMarkerAttribute] class M { OldBox<int> a; Game.OldBox<string> b; Outer.Inner c; }"));

            Assert.Equal("using Game;\n[NewMarker, NewMarkerAttribute] class M { NewBox<int> a; NewBox<string> b; Outer.Nested c; }", run.Text);
            // The declarations in Game.cs stay untouched; only the references to them change.
            Assert.Equal(Game, run.Files["Game.cs"]);
        }

        [Fact]
        public void ANameInAUsingDirectiveIsFullyQualified()
        {
            var run = Updater.Start("TypesToReplace Game.OldBox -> Game.NewBox", "", true, ("Game.cs", Game),
                ("M.cs", "using Game;\nusing Box = Game.OldBox<int>;\nclass M { Box b; }"));

            // Inside the alias, the replaced type is written fully qualified even though using
            // Game is in scope.
            Assert.Equal("using Game;\nusing Box = Game.NewBox<int>;\nclass M { Box b; }", run.Text);
        }
    }
}
