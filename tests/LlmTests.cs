/*
 * Runs the LLM agent runner end to end against a local StandInServer and checks its run state, its
 * log transcript and what it did to the world. Each test calls Runner first, which starts a fresh
 * world, points both providers' base URLs at the server and sets the key. It then calls RunToEnd,
 * or Ask. Goals are lists of "call <tool> <json>" lines, which the tests expect to come back as
 * tool calls in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelServer;
using Platform.Agents.Llm;
using Platform.World;
using Xunit;

namespace Ashgrid.Tests
{
    /// <summary>The language-model brain against the stand-in model server, with each provider.</summary>
    public class LlmTests : IDisposable
    {
        /// <summary>
        /// One server per test, since xUnit builds a new instance for each test and calls Dispose
        /// after it.
        /// </summary>
        readonly StandInServer server = StandInServer.StartNew(0, null);
        /// <summary>
        /// Every log entry of the runner as "kind: text", e.g. "tool: observe {}"; the assertions
        /// match these strings.
        /// </summary>
        readonly List<string> transcript = new List<string>();
        LlmAgentRunner runner;

        public void Dispose() => server.Dispose();

        LlmAgentRunner Runner(string provider, string goal, string key = "test", int maxSteps = 15)
        {
            TestWorld.Start(autopilotOff: true);
            // Both base URLs point at the server so either provider reaches it. The default key
            // "test" is accepted, while "invalid-key" is expected to draw a 401.
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl);
            Environment.SetEnvironmentVariable(ApiKeys.EnvVar(provider), key);
            runner = TestWorld.Find<LlmAgentRunner>();
            runner.OnLog += e => transcript.Add(e.Kind + ": " + e.Text);
            runner.Config.provider = provider;
            runner.Config.goal = goal;
            runner.Config.maxSteps = maxSteps;
            return runner;
        }

        void RunToEnd()
        {
            runner.Run();
            // Steps the world for up to 120 seconds, until the run leaves the active state.
            TestWorld.RunUntil(() => !runner.IsActive, 120f, "the LLM run to end");
        }

        [Theory]
        [InlineData(LlmAgentRunner.Anthropic)]
        [InlineData(LlmAgentRunner.OpenAI)]
        public void AToolUsingRunActsOnTheWorldAndFinishes(string provider)
        {
            // Two scripted tool calls; after the last one the runner is expected to end on its own
            // with "Done. Last result:".
            Runner(provider, "call observe {}\ncall say {\"text\":\"hello\"}");
            RunToEnd();
            Assert.Equal(LlmAgentRunner.RunState.Finished, runner.State);
            Assert.Contains("tool: observe {}", transcript);
            Assert.Contains(transcript, l => l.StartsWith("ai: Done. Last result:"));
            Assert.Contains(WorldEvents.Since(0, 256), e => e.Text == "said: \"hello\"");
            TestWorld.NoErrors();
        }

        [Fact]
        public void DoneEndsTheRunWithItsReason()
        {
            // done ends the run before the second line, so say never runs and "all set" is kept as
            // DoneReason.
            Runner(LlmAgentRunner.OpenAI, "call done {\"reason\":\"all set\"}\ncall say {\"text\":\"never\"}");
            RunToEnd();
            Assert.Equal(LlmAgentRunner.RunState.Finished, runner.State);
            Assert.Equal("all set", runner.DoneReason);
            Assert.DoesNotContain(transcript, l => l.StartsWith("tool: say"));
        }

        [Fact]
        public void TheStepLimitEndsALongRun()
        {
            // Three scripted calls but maxSteps 2: the run stops at step 2 and still counts as
            // Finished, not Failed.
            Runner(LlmAgentRunner.Anthropic, "call observe {}\ncall observe {}\ncall observe {}", maxSteps: 2);
            RunToEnd();
            Assert.Equal(LlmAgentRunner.RunState.Finished, runner.State);
            Assert.Equal(2, runner.Step);
            Assert.Contains(transcript, l => l.Contains("Reached the step limit (2)"));
        }

        [Fact]
        public void AnApiErrorFailsTheRunWithTheApisMessage()
        {
            // The API's 401 reply is logged as an error entry and turns the run into Failed.
            Runner(LlmAgentRunner.Anthropic, "call observe {}", key: "invalid-key");
            RunToEnd();
            Assert.Equal(LlmAgentRunner.RunState.Failed, runner.State);
            Assert.Contains(transcript, l => l.StartsWith("error: ") && l.Contains("401"));
        }

        [Fact]
        public void AskReturnsTheModelsText()
        {
            Runner(LlmAgentRunner.OpenAI, "");
            // Ask returns a task; the world is stepped until it completes, and then its result is
            // read synchronously.
            var answer = runner.Ask("Which lamp is nearest?");
            TestWorld.RunUntil(() => answer.IsCompleted, 30f, "the answer");
            Assert.Equal("You asked: Which lamp is nearest?", answer.GetAwaiter().GetResult());
        }
    }
}
