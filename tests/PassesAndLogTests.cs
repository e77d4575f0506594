/*
 * These tests run the updater's passes end to end. They cover the GetComponent replacement of a
 * property, the extra pass that ForceUpdateRound asks for, which files are updated when force is
 * off, the log lines and their order, and response-file options. The options are -unsafe, defines,
 * and references with aliases, and the tests check that these reach both the parse and the
 * compilation. run.Output lists the updated file names, one per line, and run.Files holds each
 * file's text.
 */
using Xunit;

namespace CSharpUpdater.Tests
{
    public class PassesAndLogTests
    {
        /// <summary>
        /// These three empty types let the TypesToReplace lines resolve both their sources and
        /// their targets.
        /// </summary>
        private const string Game = "namespace Game { class A {} class B {} class C {} }";

        [Fact]
        public void AComponentPropertyBecomesAGetComponentCallQualifiedWhereTheFileNeedsIt()
        {
            // The bare Rigidbody from the configuration is written as UnityEngine.Rigidbody
            // because the file has no using for that namespace. The inherited rigidbody, used
            // without a receiver, becomes an unqualified GetComponent call.
            var run = Updater.Update("PropertiesToReplace UnityEngine.Component::rigidbody -> Rigidbody",
                "class M : UnityEngine.MonoBehaviour { object F(UnityEngine.Component other) { return other.rigidbody ?? rigidbody; } }", force: false);

            Assert.Equal("class M : UnityEngine.MonoBehaviour { object F(UnityEngine.Component other) { return other.GetComponent<UnityEngine.Rigidbody>() ?? GetComponent<UnityEngine.Rigidbody>(); } }", run.Text);
        }

        [Fact]
        public void ForceUpdateRoundRunsAnotherPassOverTheUpdatedText()
        {
            // With ForceUpdateRound on the A to B line, another pass runs over the text that A to
            // B produced, so B to C then turns a into C as well. Without it, each reference is
            // updated in one pass only, so a ends as B.
            var forced = Updater.Start("TypesToReplace Game.A -> Game.B ForceUpdateRound\nTypesToReplace Game.B -> Game.C", "", true, ("Game.cs", Game), ("M.cs", "class M { Game.A a; Game.B b; }"));
            var single = Updater.Start("TypesToReplace Game.A -> Game.B\nTypesToReplace Game.B -> Game.C", "", true, ("Game.cs", Game), ("M.cs", "class M { Game.A a; Game.B b; }"));

            Assert.Equal("class M { Game.C a; Game.C b; }", forced.Text);
            Assert.Equal("class M { Game.B a; Game.C b; }", single.Text);
        }

        [Fact]
        public void WithoutForceOnlyTheFilesWithCompilerDiagnosticsAreUpdated()
        {
            (string, string)[] scripts = { ("Game.cs", Game), ("M.cs", "class M { void F(Game.A a) {} }"), ("N.cs", "class N { void F(Game.A a) { int x = \"\"; } }") };

            // Only N.cs has a compiler error (CS0029), so without force N.cs alone is updated and
            // listed, and M.cs keeps Game.A. With force both files are listed.
            var run = Updater.Start("TypesToReplace Game.A -> Game.B", "", false, scripts);
            var forced = Updater.Start("TypesToReplace Game.A -> Game.B", "", true, scripts);

            Assert.Equal("N.cs", run.Output.Trim());
            Assert.Equal("class M { void F(Game.A a) {} }", run.Text);
            Assert.Equal("class N { void F(Game.B a) { int x = \"\"; } }", run.Files["N.cs"]);
            Assert.Equal("M.cs\nN.cs", forced.Output.Trim().Replace("\r\n", "\n"));
        }

        [Fact]
        public void TheLogNamesUnresolvedNamesOtherErrorsAndObsoleteMembersOfTheSameProject()
        {
            var run = Updater.Start("MethodRetargets Game.Target::Bind(System.Object) -> Game.Target::Bind(System.Object) 0\n"
                + "MemberReferencesToRemove UnityEngine.Rigidbody::SetDensity(System.Single)", "", false,
                ("Game.cs", "namespace Game { public class Target { public void Bind(object s) {} [System.Obsolete(\"gone (UnityUpgradable)\", true)] public static void Old() {} } }"),
                ("M.cs", "class M : UnityEngine.MonoBehaviour\n{\n    void F(object s)\n    {\n        missing.Bind(s);\n"
                    + "        var n = nameof(missing.Bind);\n        rigidbody.SetDensity(1f);\n        int x = \"text\";\n        Game.Target.Old();\n    }\n}"));

            var lines = run.Log.Trim().Replace("\r\n", "\n").Split('\n');
            Assert.Equal("Info: 'M.cs' uses obsolete type/member 'Old' (declared in 'Game.cs') from the same project; this is not supported and will lead to ApiUpdater recursion errors. Please, change this manually.", lines[0]);
            Assert.Equal("Warning: M.cs(8,17): error CS0029: Cannot implicitly convert type 'string' to 'int'", lines[4]);
            Assert.Equal("Error: Failed to resolve 'Bind' expression : M.cs (5,17). This may cause expected updates to not be applied.", lines[5]);
            Assert.Equal(6, lines.Length);
        }

        [Theory]
        [InlineData("-unsafe", false)]
        [InlineData("-unsafe+", false)]
        [InlineData("-unsafe-", true)]
        [InlineData("", true)]
        public void TheResponseFilesUnsafeOptionReachesTheCompilation(string option, bool warned)
        {
            // -unsafe and -unsafe+ allow unsafe code, so error CS0227 is not logged. -unsafe- or
            // no option leaves unsafe code off, and the error appears.
            var run = Updater.Update("", "class M { unsafe void F() {} }", options: option);

            Assert.Equal(warned, run.Log.Contains("error CS0227"));
        }

        [Fact]
        public void TheResponseFilesDefinesAndAliasesReachTheParseAndTheCompilation()
        {
            const string script = "extern alias Unity;\nclass M { Unity::UnityEngine.Joint j;\n#if OLD_API\nUnityEngine.GUIText x;\n#endif\n}";

            // -d: splits its list on both ; and , so OLD_API is defined, the #if block is parsed,
            // and GUIText inside it is updated. -r: with Unity= gives the reference that alias, so
            // the extern alias resolves without CS0430.
            var run = Updater.Update("TypesToReplace UnityEngine.GUIText -> UnityEngine.UI.Text", script, force: false,
                options: $"-d:A;B,OLD_API -r:Unity=\"{System.AppContext.BaseDirectory}UnityEngine.dll\"");
            // This defines OLD and API but not OLD_API, so the block stays inactive and the script
            // is unchanged.
            var undefined = Updater.Update("TypesToReplace UnityEngine.GUIText -> UnityEngine.UI.Text", script, options: "-define:OLD;API");

            Assert.Equal("extern alias Unity;\nclass M { Unity::UnityEngine.Joint j;\n#if OLD_API\nUnityEngine.UI.Text x;\n#endif\n}", run.Text);
            Assert.DoesNotContain("CS0430", run.Log);
            Assert.Equal(script, undefined.Text);
        }
    }
}
