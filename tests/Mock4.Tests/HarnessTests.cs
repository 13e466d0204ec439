using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The harness and its mocks take fixed ports, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mock4.Tests
{
    public class HarnessTests
    {
        private static readonly HttpClient client = new HttpClient();

        // Runs a command (the built harness, or run.sh) as a child process and returns what it printed.
        private static string Run(string file, string arguments, string directory)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            // Reading starts before the wait so a full pipe cannot stall the child; after 60
            // seconds its whole process tree is killed and whatever was read is returned.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
                process.Kill(true);
            return output.Result;
        }

        // Listens on 8080 in the orchestrator's place, handles the harness's call to /workflow1 with orchestrate,
        // and returns what the harness printed.
        private static string RunAgainst(Action<HttpListenerContext> orchestrate)
        {
            using HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    // Only one request is taken; if none comes, GetContext throws when the
                    // listener is disposed, and the empty catch ends the task quietly.
                    HttpListenerContext context = listener.GetContext();
                    orchestrate(context);
                    context.Response.Close();
                }
                catch (Exception) { }
            });
            // Blocks until the harness exits or is killed, so the listener stays open for its
            // whole run.
            return Run("dotnet", "Mock4.dll", AppContext.BaseDirectory);
        }

        [Fact]
        public void BothWorkflowsPassAgainstTheStandIn()
        {
            // Five levels up from bin/configuration/framework under tests/Mock4.Tests is the
            // repository root, where run.sh lives.
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            string output = Run("bash", "run.sh", root);

            Assert.Contains("요청 : workflow1", output);
            Assert.Contains("요청 : workflow2", output);
            Assert.EndsWith("테스트에 성공했습니다!", output.Trim());
        }

        [Theory]
        [InlineData("8011/create?id=999", "id에 대한 쿼리 값이 일치하지 않습니다")]
        [InlineData("8012/add?id=100a&data=data0001", "Query String이 올바르지 않습니다")]
        [InlineData("8011/add?id=100a", "API가 올바르지 않습니다")]
        [InlineData("8011/create?id=100a 8011/create?id=100a", "Microservice 호출 횟수를 초과했습니다")]
        public void MockServicesEndTheRunOnAWrongCall(string calls, string message)
        {
            string output = RunAgainst(context =>
            {
                // Calls go out one after another; the last case repeats a create call to pass the
                // allowed count. A failed call throws into the empty catch, leaving the request
                // unanswered.
                foreach (string call in calls.Split(' '))
                    client.GetStringAsync("http://127.0.0.1:" + call).Wait();
            });

            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData(500, "{}", 0, "서버가 오류 코드를 응답했습니다")]
        [InlineData(200, "not json", 0, "정상적인 JSON 형식이 아닙니다")]
        [InlineData(200, "{}", 3000, "응답이 느립니다")]
        [InlineData(200, "{\"id\":\"100a\",\"total\":\"2\"}", 0, "응답 Result 값이 일치하지 않습니다")]
        public void HarnessFailsOnAWrongReply(int status, string body, int delay, string message)
        {
            string output = RunAgainst(context =>
            {
                // A 3000 ms delay has to outlast the harness's wait for a reply; the status is set
                // before the body, whose first write sends the headers.
                Thread.Sleep(delay);
                context.Response.StatusCode = status;
                byte[] buffer = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            });

            Assert.Contains("테스트 실패! : ", output);
            Assert.Contains(message, output);
        }

        [Fact]
        public async Task ServiceAnswersEachCallWithItsOwnOutput()
        {
            // Call i is registered with query n=i and reply output i, so each reply shows which
            // registration answered it.
            Microservice queue = new Microservice("queue", 9500, 2);
            for (int i = 1; i <= 2; i++)
            {
                queue.AddInputIncrement(new Dictionary<string, object> { ["n"] = i });
                queue.AddOutIncrement(new Dictionary<string, object> { ["out"] = "output" + i });
            }
            queue.Start();
            try
            {
                for (int i = 1; i <= 2; i++)
                {
                    JObject reply = JObject.Parse(await client.GetStringAsync($"http://127.0.0.1:9500/queue?n={i}"));
                    Assert.Equal("output" + i, (string)reply["out"]);
                }
            }
            finally
            {
                // Stopped in finally so port 9500 is freed even when an assertion fails.
                queue.Stop();
            }
        }
    }
}
