/*
 * Each test gives Updater one or more configuration lines and script sources, then compares the
 * updated text, and sometimes the log, with an exact expected string, so whitespace and where
 * inserted text lands both count. Updater.Update takes a single script, while Updater.Start takes
 * an options string, a force flag and named files. In the Start cases run.Text is the updated
 * M.cs, and the other files only declare the types that the configurations name.
 */
using Xunit;

namespace CSharpUpdater.Tests
{
    public class MemberReferenceReplacerTests
    {
        /// <summary>
        /// This configuration is shared by two cases. An instance method Wake(String) on Rigidbody
        /// becomes an extension WakeUp whose first parameter is the Rigidbody, so a call b.Wake(x)
        /// keeps its receiver and only changes its name.
        /// </summary>
        private const string WakeToWakeUp = "MemberReferencesToReplace UnityEngine.Rigidbody::Wake(System.String) -> "
            + "UnityEngine.Extensions.RigidbodyExtensions::WakeUp(UnityEngine.Rigidbody,System.String)";

        [Fact]
        public void AMemberOfAnotherTypeIsQualifiedWhereTheFileLacksItsNamespace()
        {
            // The script has no using for UnityEngine, so the new member is written fully
            // qualified. The configured target has no parameter list, which makes it a property,
            // so the call's parentheses go away too.
            var run = Updater.Update("MemberReferencesToReplace UnityEngine.Rigidbody::GetGravity() -> UnityEngine.Physics::gravity",
                "class M { float g = UnityEngine.Rigidbody.GetGravity(); }", force: false);

            Assert.Equal("class M { float g = UnityEngine.Physics.gravity; }", run.Text);
        }

        [Fact]
        public void ATargetNamedStarKeepsTheSourcesName()
        {
            // The target's member name "*" falls back to the source's name, so only the declaring
            // type changes: Old.Make() becomes Factory.Make(). Factory stays unqualified because
            // the file already has using Game.
            var run = Updater.Start("MemberReferencesToReplace Game.Old::Make() -> Game.Factory::*()", "", true,
                ("Game.cs", "namespace Game { class Old { public static int Make() { return 0; } } class Factory { public static int Make() { return 1; } } }"),
                ("M.cs", "using Game;\nclass M { int a = Old.Make(); }"));

            Assert.Equal("using Game;\nclass M { int a = Factory.Make(); }", run.Text);
        }

        [Fact]
        public void AnExtensionMethodsNamespaceIsImportedOnceAndOnlyWhenMissing()
        {
            // In the missing case the namespace import is added once, even though there are two
            // calls. It goes right after the existing using line with no line break of its own, as
            // the expected text shows. In the present case the usings are left exactly as they
            // were.
            var missing = Updater.Update(WakeToWakeUp, "using UnityEngine;\nclass M { void F(Rigidbody b) { b.Wake(\"a\"); b.Wake(\"b\"); } }");
            var present = Updater.Update(WakeToWakeUp, "using UnityEngine;\nusing UnityEngine.Extensions;\nclass M { void F(Rigidbody b) { b.Wake(\"a\"); } }");

            Assert.Equal("using UnityEngine;using UnityEngine.Extensions;\nclass M { void F(Rigidbody b) { b.WakeUp(\"a\"); b.WakeUp(\"b\"); } }", missing.Text);
            Assert.Equal("using UnityEngine;\nusing UnityEngine.Extensions;\nclass M { void F(Rigidbody b) { b.WakeUp(\"a\"); } }", present.Text);
        }

        [Fact]
        public void AnExtensionMethodBecomesAnInstanceMethod()
        {
            // This is the reverse mapping, from the extension WakeUp(Rigidbody,String) to the
            // instance method Wake(String). The receiver b stays in place, and the using of the
            // extensions namespace is left in the file.
            var run = Updater.Update("MemberReferencesToReplace UnityEngine.Extensions.RigidbodyExtensions::WakeUp(UnityEngine.Rigidbody,System.String) -> "
                + "UnityEngine.Rigidbody::Wake(System.String)", "using UnityEngine;\nusing UnityEngine.Extensions;\nclass M { void F(Rigidbody b) { b.WakeUp(\"a\"); } }");

            Assert.Equal("using UnityEngine;\nusing UnityEngine.Extensions;\nclass M { void F(Rigidbody b) { b.Wake(\"a\"); } }", run.Text);
        }

        [Fact]
        public void ConfigurationsTellArraysRefsNestedTypesAndAnyParameters()
        {
            // Int32[] and Int32& match only the array and ref overloads, so b.Take(x) matches
            // neither line and stays as it is. The (*) parameter list matches both Put overloads.
            // Game.Box/Lid names the Lid nested in Box, so Jar's Lid has the same name and
            // namespace but a different declaring type, and j.Take is left alone.
            var run = Updater.Start("MemberReferencesToReplace Game.Box::Take(System.Int32[]) -> Game.Box::TakeAll(System.Int32[])\n"
                + "MemberReferencesToReplace Game.Box::Take(System.Int32&) -> Game.Box::TakeRef(System.Int32&)\n"
                + "MemberReferencesToReplace Game.Box::Put(*) -> Game.Box::Place(*)\nMemberReferencesToReplace Game.Box/Lid::Take(*) -> Game.Box/Lid::Close(*)", "", true,
                ("Game.cs", "namespace Game { public class Box { public void Take(int a) {} public void Take(int[] a) {} public void Take(ref int a) {} "
                    + "public void Put(int a) {} public void Put(string a, int b) {} public class Lid { public void Take(int a) {} } } public class Jar { public class Lid { public void Take(int a) {} } } }"),
                ("M.cs", "class M { void F(Game.Box b, Game.Box.Lid l, Game.Jar.Lid j, int[] xs, int x) { b.Take(x); b.Take(xs); b.Take(ref x); b.Put(x); b.Put(\"\", x); l.Take(x); j.Take(x); } }"));

            Assert.Equal("class M { void F(Game.Box b, Game.Box.Lid l, Game.Jar.Lid j, int[] xs, int x) { b.Take(x); b.TakeAll(xs); b.TakeRef(ref x); b.Place(x); b.Place(\"\", x); l.Close(x); j.Take(x); } }", run.Text);
        }

        [Fact]
        public void AnInitializerAssignmentOfTheOldMemberBesideTheNewOneIsCommentedOut()
        {
            // Each initializer here sets both the old and the new member, so renaming
            // sleepVelocity would initialize sleepThreshold twice. The old assignment is commented
            // out instead.
            var run = Updater.Update("MemberReferencesToReplace UnityEngine.Rigidbody::sleepVelocity -> UnityEngine.Rigidbody::sleepThreshold",
                "using UnityEngine;\nclass M { object a = new Rigidbody { sleepVelocity = 1, sleepThreshold = 2 }, b = new Rigidbody { mass = 1, sleepVelocity = 2, sleepThreshold = 3 },\n"
                + "c = new Rigidbody {\nsleepVelocity = 1,\nsleepThreshold = 2 }; }");

            // The comment takes the assignment together with one neighbouring comma. A first
            // member takes its trailing comma and a later member takes its leading one. Line
            // breaks inside the commented span are kept.
            Assert.Equal("using UnityEngine;\nclass M { object a = new Rigidbody {/* sleepVelocity = 1,*/ sleepThreshold = 2 }, b = new Rigidbody { mass = 1/*, sleepVelocity = 2*/, sleepThreshold = 3 },\n"
                + "c = new Rigidbody {/*\nsleepVelocity = 1,*/\nsleepThreshold = 2 }; }", run.Text);
            // This notice is logged at Info level, with "warning:" as part of its message text.
            Assert.Contains("Info: warning: Expression 'sleepVelocity' in 'M.cs' has been commented out due to member 'sleepVelocity' being replaced with 'sleepThreshold'.", run.Log);
        }
    }

    public class MethodRetargeterTests
    {
        [Fact]
        public void TheTargetAndTheArgumentExchangePlacesAndAnUnqualifiedCallIsLeftWithAWarning()
        {
            // The trailing 0 is the index of the argument that becomes the call's target, so
            // t.Bind(s) becomes s.Bound(t). In D, Bind(s) has no written receiver to exchange
            // with, so it stays unchanged. The warning gives its 1-based position (3,39): "class D
            // : Target { void G(Source s) { " is 38 characters long.
            var run = Updater.Start("MethodRetargets Game.Target::Bind(Game.Source) -> Game.Source::Bound(Game.Target) 0", "", true,
                ("Game.cs", "namespace Game { public class Source { public void Bound(Target t) {} } public class Target { public void Bind(Source s) {} } }"),
                ("M.cs", "using Game;\nclass M { void F(Target t, Source s) { t.Bind(s); } }\nclass D : Target { void G(Source s) { Bind(s); } }"));

            Assert.Equal("using Game;\nclass M { void F(Target t, Source s) { s.Bound(t); } }\nclass D : Target { void G(Source s) { Bind(s); } }", run.Text);
            Assert.Contains("Warning: Expression 'Bind(s)' at M.cs (3,39) has no target to exchange with its argument (Game.Target::Bind(Game.Source) -> Game.Source::Bound(Game.Target)); it has not been updated.", run.Log);
        }
    }

    public class StringBasedAddComponentReplacerTests
    {
        /// <summary>
        /// The line ends with a newline so that tests can append further configuration lines after
        /// it.
        /// </summary>
        private const string GameObjectAddComponent = "StringBasedMethodsToReplace UnityEngine.GameObject::AddComponent(System.String)\n";

        [Fact]
        public void AConstantNameResolvesLikeALiteral()
        {
            // The constant's value "Rigidbody" is used just as a literal would be. The type is
            // written unqualified because the file has using UnityEngine.
            var run = Updater.Update(GameObjectAddComponent, "using UnityEngine;\nclass M { const string Name = \"Rigidbody\"; void F(GameObject g) { g.AddComponent(Name); } }", force: false);

            Assert.Equal("using UnityEngine;\nclass M { const string Name = \"Rigidbody\"; void F(GameObject g) { g.AddComponent<Rigidbody>(); } }", run.Text);
        }

        [Fact]
        public void ANameIsFoundWithTheUnityEnginePrefixThroughTheUsingsOrThroughANamespaceMove()
        {
            // "Joint" has no using to reach it, so it is found with the UnityEngine prefix and
            // written qualified. "Text" is found through using UnityEngine.UI and stays short.
            // "Playable" is found through the Director using, and then the namespace move applies.
            // Its fully qualified name ends up written the same way.
            var run = Updater.Update(GameObjectAddComponent + "MoveToNamespace UnityEngine.Experimental.Director.Playable -> UnityEngine.Playables",
                "using UnityEngine.UI;\nusing UnityEngine.Experimental.Director;\nclass M { void F(UnityEngine.GameObject g) {\n"
                + "g.AddComponent(\"Joint\");\ng.AddComponent(\"Text\");\ng.AddComponent(\"Playable\");\ng.AddComponent(\"UnityEngine.Experimental.Director.Playable\"); } }");

            Assert.Equal("using UnityEngine.UI;\nusing UnityEngine.Experimental.Director;\nclass M { void F(UnityEngine.GameObject g) {\ng.AddComponent<UnityEngine.Joint>();\ng.AddComponent<Text>();\n"
                + "g.AddComponent<UnityEngine.Playables.Playable>();\ng.AddComponent<UnityEngine.Playables.Playable>(); } }", run.Text);
        }

        [Fact]
        public void ANameThatTwoTypesShareResolvesToTheFirstDeclared()
        {
            // Game.Mover is declared first, so it wins over Other.Mover. It is written qualified
            // because M.cs has no usings.
            var run = Updater.Start(GameObjectAddComponent, "", true,
                ("Game.cs", "namespace Game { class Mover : UnityEngine.MonoBehaviour {} }\nnamespace Other { class Mover : UnityEngine.MonoBehaviour {} }"),
                ("M.cs", "class M { void F(UnityEngine.GameObject g) { g.AddComponent(\"Mover\"); } }"));

            Assert.Equal("class M { void F(UnityEngine.GameObject g) { g.AddComponent<Game.Mover>(); } }", run.Text);
        }

        [Fact]
        public void ANameThatResolvesToNoTypeIsLeftToTheRuntimeHelper()
        {
            // "NoSuch" resolves to no type, so the call goes to the runtime helper. The helper
            // gets the receiver (this for an unqualified call), a "file (line,column)" string such
            // as (6,9) for the column after eight spaces, and the name. "Joint" does resolve, so
            // it becomes a generic call.
            var run = Updater.Update("StringBasedMethodsToReplace UnityEngine.Component::AddComponent(System.String)",
                "using UnityEngine;\nclass M : MonoBehaviour\n{\n    void F(Component c)\n    {\n        AddComponent(\"NoSuch\");\n        c.AddComponent(\"NoSuch\");\n        AddComponent(\"Joint\");\n    }\n}");

            Assert.Equal("using UnityEngine;\nclass M : MonoBehaviour\n{\n    void F(Component c)\n    {\n"
                + "        UnityEngineInternal.APIUpdaterRuntimeServices.AddComponent(this, \"M.cs (6,9)\", \"NoSuch\");\n"
                + "        UnityEngineInternal.APIUpdaterRuntimeServices.AddComponent(c, \"M.cs (7,9)\", \"NoSuch\");\n"
                + "        AddComponent<Joint>();\n    }\n}", run.Text);
        }
    }
}
