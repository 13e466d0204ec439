// Stand-in for the orchestrator that the harness in src/mock1.cs tests. The real orchestrator is another
// program, not held here; this one runs the harness's two workflows against its mock services.
// A run keeps its values in one dictionary. Each step is one GET to a mock service on 127.0.0.1 whose query
// takes the listed keys from those values, and whose JSON reply is merged into them; the steps of one stage
// are sent at the same time. The reply is the listed keys, taken from the values at the end.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

namespace Orchestrator
{
    class Workflow
    {
        public string[] start;
        public string[][] stages;
        public string[] reply;

        public Workflow(string[] start, string[][] stages, params string[] reply)
        {
            this.start = start;
            this.stages = stages;
            this.reply = reply;
        }
    }

    class Program
    {
        // A step reads "port/api?key&key": the service, and the keys its query takes from the values.
        private static Dictionary<string, Workflow> workflows = new Dictionary<string, Workflow>
        {
            ["workflow1"] = new Workflow(
                new[] { "id=100a", "data=data0001" },
                new[] { new[] { "8011/create?id" }, new[] { "8012/add?id&key&data" }, new[] { "8013/fetch" } },
                "id", "total"),
            ["workflow2"] = new Workflow(
                new[] { "queuesize=10", "id=100a", "mediaid=media001" },
                new[] {
                    new[] { "9010/create?queuesize" },
                    new[] { "9011/getdata?id" },
                    new[] { "9012/adddata?queueid&data", "9013/addmedia?queueid&mediaid" },
                    new[] { "9014/report?result&errorcode&queuetotal" } },
                "queueid", "queuetotal", "result"),
        };

        private static HttpClient client = new HttpClient();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    JObject result = Run(workflows[context.Request.Url.AbsolutePath.Trim('/')]);
                    byte[] buffer = Encoding.UTF8.GetBytes(result.ToString());
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[{context.Request.Url}] {e.Message}");
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static JObject Run(Workflow workflow)
        {
            Dictionary<string, string> values = workflow.start.Select(s => s.Split('='))
                .ToDictionary(s => s[0], s => s[1]);

            foreach (string[] stage in workflow.stages)
            {
                // Every call of a stage is sent before any reply is awaited.
                var calls = stage.Select(step =>
                {
                    string[] parts = step.Split('?');
                    string query = parts.Length < 2 ? "" : "?" + string.Join("&",
                        parts[1].Split('&').Select(key => key + "=" + HttpUtility.UrlEncode(values[key])));
                    return client.GetStringAsync($"http://127.0.0.1:{parts[0]}{query}");
                }).ToList();

                foreach (var call in calls)
                {
                    foreach (var item in JObject.Parse(call.Result))
                    {
                        values[item.Key] = item.Value.ToString();
                    }
                }
            }

            JObject result = new JObject();
            foreach (string key in workflow.reply)
            {
                result[key] = values[key];
            }
            return result;
        }
    }
}
