/*
 * Drives the whole command line. The example configuration and script are updated in place, and
 * the result then passes a second forced run untouched. Bad argument lists, unreadable
 * configuration lines and missing scripts or assemblies each end with exit code 1 and a message
 * naming the problem.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Expected result of the example: a removed call keeps its side-effecting target and
        /// argument as locals, and AddComponent with a string becomes a runtime call carrying the
        /// one-based position Player.cs (22,9). The if body also gets braces.
        /// </summary>
        private const string UpdatedPlayer = @"using UnityEngine;
using UnityEngine.Extensions;

public class Player : MonoBehaviour
{
    UnityEngine.Playables.Playable playable;
    UnityEngine.UI.Text label;
    public Joint joint;
    public string componentName = ""Joint"";

    void Start()
    {
        var body = GetComponent<Rigidbody>();
        body.sleepThreshold = 0.5f;
        if (body.IsSleeping())
            body.WakeUp(""start"");
        if (gameObject.activeSelf)
            body.mass = Physics.gravity;
        joint.Attach(body);
        var SetDensity_19_8 = GetComponent<Rigidbody>(); var SetDensity_19_45 = Density();
        gameObject.AddComponent<Rigidbody>();
        UnityEngineInternal.APIUpdaterRuntimeServices.AddComponent(gameObject, ""Player.cs (22,9)"", componentName);
        body.AddForce(10f);
        if (body.mass > 1)
            { var AddForce_25_32 = Mode(); body.AddForce(10f); }
    }

    float Density() { return 1; }
    float Mode() { return 0; }
}
";

        [Fact]
        public void TheReadmeExampleIsUpdatedInPlaceAndThenCompiles()
        {
            var configuration = File.ReadAllText(Path.Combine(Updater.Root, "example/updates.txt"));
            var player = File.ReadAllText(Path.Combine(Updater.Root, "example/Player.cs"));

            // Runs without -force; standard output names the changed script.
            var run = Updater.Start(configuration, "", false, ("Player.cs", player));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Player.cs", run.Output.Trim());
            Assert.Equal(UpdatedPlayer, run.Files["Player.cs"].Replace("\r\n", "\n"));

            // Updating the result again with -force must change nothing and print nothing, so the
            // updates do not reapply to their own output.
            var again = Updater.Start(configuration, "", true, ("Player.cs", UpdatedPlayer));
            Assert.Equal("", again.Output + again.Log);
        }

        /// <summary>
        /// Zero arguments, one, three with an unknown option, and four all fall outside the
        /// accepted form.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("updates.txt")]
        [InlineData("updates.txt", "build.rsp", "-fast")]
        [InlineData("updates.txt", "build.rsp", "-force", "more")]
        public void WrongArgumentsGiveTheUsage(params string[] arguments)
        {
            var run = Updater.Command(new Dictionary<string, string> { ["updates.txt"] = "", ["build.rsp"] = "" }, arguments);

            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("Usage: CSharpUpdater <configuration file> <response file> [-force]", run.Log);
        }

        [Theory]
        [InlineData("Unknown A -> B")]
        [InlineData("TypesToReplace Game.A Game.B")]
        [InlineData("TypesToReplace Game. -> Game.B")]
        [InlineData("MethodRetargets Game.A::M(Game.B) -> Game.B::N(Game.A) first")]
        [InlineData("MemberReferencesToRemove Game.A.M()")]
        [InlineData("MethodSignatureChanges Game.A::M(System.Int32 -> 0")]
        public void AConfigurationLineThatCantBeReadIsNamedWithItsFileAndLine(string line)
        {
            // The leading comment line makes the bad line the second one, so the message must
            // carry updates.txt:2, and the script stays unchanged.
            var run = Updater.Update("# first line\n" + line, "class M {}");

            Assert.Equal(1, run.ExitCode);
            Assert.Equal($"updates.txt:2: cannot read '{line}'", run.Log.Trim());
            Assert.Equal("class M {}", run.Text);
        }

        [Theory]
        [InlineData("Missing.cs")]
        [InlineData("-r:Missing.dll")]
        public void AScriptOrAnAssemblyThatCantBeReadIsNamed(string responseFile)
        {
            var run = Updater.Command(new Dictionary<string, string> { ["updates.txt"] = "", ["build.rsp"] = responseFile }, "updates.txt", "build.rsp");

            Assert.Equal(1, run.ExitCode);
            // For an assembly, the log is checked for the bare file name, without the -r: prefix.
            Assert.Contains(responseFile.Replace("-r:", ""), run.Log);
        }
    }
}
