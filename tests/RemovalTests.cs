/*
 * Runs the updater on scripts compiled with the Calc source and checks what removed calls and
 * removed arguments leave behind. Values that may have side effects survive as new locals, or
 * inside a comment where no statement can be added. Plain locals and constants simply vanish, and
 * a delegate to a changed method only earns a warning.
 */
using Xunit;

namespace CSharpUpdater.Tests
{
    public class RemovalTests
    {
        /// <summary>
        /// Sum is overloaded so that a rule naming parameter types matches just one of the
        /// overloads.
        /// </summary>
        private const string Calc = "namespace Game { public static class Calc { public static int Next() { return 1; } public static void Reset(int value) {} "
            + "public static int Sum(int a, int b, int c) { return a; } public static int Sum(int a, int b) { return a; } public static int Pair(int a, int b) { return a; } } }";

        private static Run Update(string configuration, string script)
        {
            return Updater.Start(configuration, "", true, ("Calc.cs", Calc), ("M.cs", script));
        }

        [Fact]
        public void ARemovedCallKeepsItsArgumentsAndTheTargetsThatMayHaveSideEffects()
        {
            var run = Update("MemberReferencesToRemove Game.Calc::Reset(System.Int32)\nMemberReferencesToRemove UnityEngine.Rigidbody::SetDensity(System.Single)\n"
                + "PropertiesToReplace UnityEngine.Component::rigidbody -> Rigidbody", @"using static Game.Calc;
using UnityEngine;
class M
{
    void F(Rigidbody body, Rigidbody other, int a)
    {
        Reset(Next());
        Game.Calc.Reset(4);
        other?.SetDensity(3f);
        body.SetDensity(a);
        new Rigidbody().SetDensity(2f);
        if (a > 1) body.SetDensity(1f);
        other.rigidbody.SetDensity(a);
        new System.Action(() => { body.SetDensity(1f); }).Invoke();
    }
}");

            // Each kept value is named after the removed method and its row and column counted
            // from zero: Reset_6_14 is where Next() starts in Reset(Next()). The if body gets
            // braces so its new local stays in the if's scope.
            Assert.Equal(@"using static Game.Calc;
using UnityEngine;
class M
{
    void F(Rigidbody body, Rigidbody other, int a)
    {
        var Reset_6_14 = Next();
        var Reset_7_24 = 4;
        var SetDensity_8_26 = 3f;
        var SetDensity_9_24 = a;
        var SetDensity_10_8 = new Rigidbody(); var SetDensity_10_35 = 2f;
        if (a > 1) {var SetDensity_11_35 = 1f;}
        var SetDensity_12_8 = other.GetComponent<Rigidbody>(); var SetDensity_12_51 = a;
        new System.Action(() => { var SetDensity_13_50 = 1f; }).Invoke();
    }
}", run.Text);
            Assert.Equal(0, Update("MemberReferencesToRemove Game.Calc::Reset(System.Int32)", "class M { void F() => Game.Calc.Reset(1); }").ExitCode);
        }

        [Fact]
        public void RemovedArgumentsGoWithTheirSeparatorsAndTheirSideEffectsStay()
        {
            // Argument indexes count from zero, so "-> 1,2" keeps only the first argument of the
            // three-parameter Sum.
            var run = Update("MethodSignatureChanges Game.Calc::Sum(System.Int32,System.Int32,System.Int32) -> 1,2\nMethodSignatureChanges Game.Calc::Pair(System.Int32,System.Int32) -> 0", @"using Game;
using static Game.Calc;
class M
{
    int P => Calc.Sum(1, Next(), 3);
    void F(int a)
    {
        var b = Sum(Next(), 2, 3);
        var c = Sum(1, 2, a) + Pair(a, 2) + Pair(Next(), 3);
        if (a > 1) Sum(1, 2, Next());
        System.Func<int, int, int, int> d = Calc.Sum;
    }
}");

            // An expression-bodied property has no statement to put a local before, so the removed
            // Next() is kept in a comment.
            Assert.Equal(@"using Game;
using static Game.Calc;
class M
{
    int P => Calc.Sum(1/*APIUpdater: , Next()*/);
    void F(int a)
    {
        var b = Sum(Next());
        var Pair_9_50 = Next(); var c = Sum(1) + Pair(2) + Pair(3);
        if (a > 1) { var Sum_10_30 = Next(); Sum(1); }
        System.Func<int, int, int, int> d = Calc.Sum;
    }
}", run.Text.Replace("\r\n", "\n"));
            // ForceUpdateRound lets the two-argument Sum left by the first rule be matched by the
            // second: Sum(1, 2, 3) becomes Sum(1, 2), then Sum(1).
            var forced = Update("MethodSignatureChanges Game.Calc::Sum(System.Int32,System.Int32,System.Int32) -> 2 ForceUpdateRound\n"
                + "MethodSignatureChanges Game.Calc::Sum(System.Int32,System.Int32) -> 1\nMethodSignatureChanges Game.Calc::Pair(System.Int32,System.Int32) -> 1",
                "using static Game.Calc;\nclass M { int a = Sum(1, 2, 3) + Pair(4, 5); }");
            Assert.Equal("using static Game.Calc;\nclass M { int a = Sum(1) + Pair(4); }", forced.Text);
            // The warning gives the one-based row and column of Calc.Sum in the delegate
            // assignment, 11 and 45.
            Assert.Contains("Warning: M.cs (11,45): delegates to method 'Game.Calc.Sum(int, int, int)' cannot be automatically updated (signature change).", run.Log);
        }
    }
}
