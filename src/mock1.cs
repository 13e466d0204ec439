using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Linq;

namespace Mock4
{
    class Program
    {
        /// <summary>
        /// Seconds allowed for a request when the caller passes none. Values of 1 or less switch
        /// the timeout message to the "immediate response" wording.
        /// </summary>
        public const double DEFAULT_TIMEOUT = 0.2;

        /// <summary>
        /// Blocks on the async calls with .Result, so faults usually arrive wrapped in an
        /// AggregateException and are sorted by their inner exception below. A reply of 3
        /// characters or fewer counts as empty and yields null; longer text must parse as a JSON
        /// object.
        /// </summary>
        private static JObject HttpGetSync(string uri, double timeout = DEFAULT_TIMEOUT)
        {
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(timeout);

            string responseString = "";
            Stopwatch watch = new Stopwatch();

            try
            {
                watch.Start();
                var response = client.GetAsync($"http://127.0.0.1:8080/{uri}").Result;

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Exit($"요청 : {uri} \t" + $"서버가 오류 코드를 응답했습니다. 응답 코드 : {(int)response.StatusCode} ({response.StatusCode})");
                }

                responseString = response.Content.ReadAsStringAsync().Result;

                if (responseString.Length > 3)
                {
                    JObject result = JObject.Parse(responseString);

                    // Replies slower than 800 ms are logged with their elapsed time, for example
                    // "1240 밀리초" for a 1.24 s reply.
                    if (watch.ElapsedMilliseconds > 800)
                        Console.WriteLine("요청 : {0}\t 응답 : {1}, 응답 소요시간 : {2} 밀리초", uri, result.ToString().Replace("\r\n", "").Replace("  ", ""), watch.ElapsedMilliseconds);
                    else
                        Console.WriteLine("요청 : {0}\t 응답 : {1}", uri, result.ToString().Replace("\r\n", "").Replace("  ", ""));
                    client.Dispose();
                    return result;
                }
                else
                {
                    if (watch.ElapsedMilliseconds > 800)
                        Console.WriteLine("요청 : {0}\t 응답 : 없음, 응답 소요시간 : {1} 밀리초", uri, watch.ElapsedMilliseconds);
                    else
                        Console.WriteLine("요청 : {0}\t 응답 : 없음", uri);
                    client.Dispose();
                    return null;
                }

            }
            catch (TaskCanceledException)
            {
                Exit($"서버가 응답하지 않거나 응답이 느립니다.");
            }
            catch (JsonReaderException)
            {
                Exit($"요청 : {uri} \t" + $"정상적인 JSON 형식이 아닙니다. Response : {responseString}");
            }
            catch (AggregateException e)
            {
                // A client timeout surfaces here as an inner TaskCanceledException. With timeout 2
                // (workflow1) the message names the 2-second limit; with the 0.2 default it uses
                // the immediate-response text.
                if (e.InnerException is TaskCanceledException)
                    if (timeout > 1)
                        Exit($"요청 : {uri} \t" + $"서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : {timeout} 초 이내");
                    else
                        Exit($"요청 : {uri} \t" + $"서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : 즉시 응답");
                else if (e.InnerException is JsonReaderException)
                    Exit($"요청 : {uri} \t" + $"정상적인 JSON 형식이 아닙니다. Response : {responseString}");
                else
                    Exit($"요청 : {uri} \t" + e.InnerException.Message);

            }
            catch (Exception e)
            {
                Exit($"요청 : {uri} \t" + e.Message);
            }
            // Every path must return a value. Each catch calls Exit, which ends the process, so
            // this line is not reached in practice.
            return null;
        }

        /// <summary>
        /// A null result (empty reply) never equals the expected object, so it also fails the run.
        /// </summary>
        private static void CheckResultJson(JObject expected, JObject result)
        {
            if (!JToken.DeepEquals(expected, result))
            {
                Exit($"응답 Result 값이 일치하지 않습니다. Expected Result : {expected}, but Yours : {result}");
            }
        }

        /// <summary>
        /// Prints the failure and ends the process with code 0, the same code the success path
        /// uses.
        /// </summary>
        private static void Exit(string message)
        {
            Console.WriteLine("테스트 실패! : " + message);
            Environment.Exit(0);
        }

        private static Random random = new Random();

        static void Main(string[] args)
        {

            Console.WriteLine("테스트를 시작합니다.");
            //microservice 준비
            string newKey = RandomString(8);

            // The server must call create, pass the returned random key on to add, and then call
            // fetch. Each service accepts one call, with the default count of 1.
            Microservice create_instance1 = new Microservice("create", 8011);
            create_instance1.input.Add("id", "100a");
            create_instance1.output.Add("key", newKey);
            create_instance1.Start();

            Microservice add_instance1 = new Microservice("add", 8012);
            add_instance1.input.Add("id", "100a");
            add_instance1.input.Add("key", newKey);
            add_instance1.input.Add("data", "data0001");
            add_instance1.Start();

            Microservice fetch_instance1 = new Microservice("fetch", 8013);
            fetch_instance1.output.Add("total", "1");
            fetch_instance1.Start();

            //Workflow1 시나리오 테스트
            Console.WriteLine("workflow1을 테스트합니다.");

            // Gives the listener threads a moment before the server is asked to run the workflow.
            Thread.Sleep(1000);

            JObject result = HttpGetSync("workflow1", 2);

            JObject expected = new JObject();
            expected["id"] = "100a";
            expected["total"] = "1";

            CheckResultJson(expected, result);

            Console.WriteLine("----------------------------------------------------------------------");

            //Workflow2 준비
            string newKey2 = RandomString(8);
            // The expected values chain the services together. getdata's data is adddata's input,
            // and adddata's result/errorcode plus addmedia's queuetotal form report's input.
            Microservice create_instance2 = new Microservice("create", 9010);
            create_instance2.input.Add("queuesize", "10");
            create_instance2.output.Add("queueid", "q001");
            create_instance2.output.Add("key", newKey2);
            create_instance2.Start();

            Microservice getdata_instance1 = new Microservice("getdata", 9011);
            getdata_instance1.input.Add("id", "100a");
            getdata_instance1.output.Add("data", "data for parallel");
            getdata_instance1.Start();

            Microservice adddata_instance1 = new Microservice("adddata", 9012);
            adddata_instance1.input.Add("queueid", "q001");
            adddata_instance1.input.Add("data", "data for parallel");
            adddata_instance1.output.Add("result", "fail");
            adddata_instance1.output.Add("errorcode", "err00a8");
            adddata_instance1.Delay = 1000;
            adddata_instance1.Start();

            Microservice addmedia_instance1 = new Microservice("addmedia", 9013);
            addmedia_instance1.input.Add("queueid", "q001");
            addmedia_instance1.input.Add("mediaid", "media001");
            addmedia_instance1.output.Add("queuetotal", "1");
            addmedia_instance1.output.Add("mediaid", "media002");
            // adddata waits 1000 ms and addmedia waits 1500 ms. Called one after the other that is
            // 2500 ms, above the 1.8 s limit below, so the server must run them concurrently to
            // pass.
            addmedia_instance1.Delay = 1500;
            addmedia_instance1.Start();

            Microservice report_instance1 = new Microservice("report", 9014);
            report_instance1.input.Add("result", "fail");
            report_instance1.input.Add("errorcode", "err00a8");
            report_instance1.input.Add("queuetotal", "1");
            report_instance1.output.Add("result", "reported");
            report_instance1.Start();

            //Workflow2 시나리오 테스트
            Console.WriteLine("workflow2를 테스트합니다.");

            try
            {

                Thread.Sleep(1000);

                JObject result2 = HttpGetSync("workflow2", 1.8);

                // If the reply was empty, result2 is null and this throws. The catch below reports
                // that as a failure.
                Dictionary<string, object> dict = result2.ToObject<Dictionary<string, object>>();


                JObject expected2 = new JObject();
                expected2["queueid"] = "q001";
                expected2["queuetotal"] = "1";
                expected2["result"] = "reported";

                CheckResultJson(expected2, result2);

                // Stopping the listeners makes their blocked GetContext calls throw, which ends
                // each listen loop through its empty catch.
                create_instance2.Stop();
                getdata_instance1.Stop();
                adddata_instance1.Stop();
                addmedia_instance1.Stop();
                report_instance1.Stop();


            }
            catch (Exception e)
            {
                Console.WriteLine("Exception : " + e.ToString());
                Console.WriteLine("테스트에 실패했습니다!");
                Environment.Exit(0);
            }

            Console.WriteLine("테스트에 성공했습니다!");
            Environment.Exit(0);


        }

        /// <summary>
        /// Picks each of the length characters independently from the literal alphabet with the
        /// shared Random. RandomString(8) yields an 8-character mixed-case alphanumeric key.
        /// </summary>
        public static string RandomString(int length)
        {

            return new string(Enumerable.Repeat(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijkslmnopqrstuvwxyz0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());


        }


    }

    /// <summary>
    /// One fake endpoint. It answers only requests whose first path segment equals name, at most
    /// count times, and checks the query against input (or the per-call inputlist entry) before
    /// replying with output (or the per-call outputlist entry).
    /// </summary>
    class Microservice
    {
        public string name;
        public int port;
        /// <summary>
        /// Maximum number of accepted calls; call number count + 1 fails the run.
        /// </summary>
        public int count = 1;

        public Dictionary<string, object> input = new Dictionary<string, object>();
        public Dictionary<string, object> output = new Dictionary<string, object>();
        public List<Dictionary<string, object>> inputlist = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> outputlist = new List<Dictionary<string, object>>();
        public int call_count = 0;
        public static List<string> CallHistory = new List<string>();

        private HttpListener listener = null;
        /// <summary>
        /// Milliseconds slept after the query checks pass and before the reply is written.
        /// </summary>
        public int Delay = 0;

        public Microservice(string name, int port, int count = 1)
        {
            this.name = name;
            this.port = port;
            this.count = count;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");

            listener.Start();

            Thread listenthread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        try
                        {
                            HandleRequest(c);
                        }
                        catch (Exception e)
                        {
                            // An error in handling a request fails the run; the catch below is only for Stop().
                            Console.WriteLine("Exception : " + e.ToString());
                            Console.WriteLine("테스트에 실패했습니다!");
                            Environment.Exit(0);
                        }
                    }
                }
                catch { }
            });

            listenthread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void HandleRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;

            string api = request.Url.Segments[1].TrimEnd('/').ToLower();

            NameValueCollection queryString = HttpUtility.ParseQueryString(request.Url.Query);

            Console.WriteLine($"[{request.Url}] ");

            if (api == name)
            {
               

                // The counter advances before the checks, so call n is counted as n even if its
                // query later fails.
                call_count++;
                if (call_count > count)
                {
                    // 호출 횟수 초과!
                    WrongCallCount();
                }

                var item_input = input;

                if (inputlist.Count == 0)
                {
                    item_input = input;
                }
                else
                {
                    // When a per-call input list is used, the call counter picks the entry, so the
                    // first call reads inputlist[0]; a call past count was reported above.
                    item_input = inputlist[call_count - 1];
                }


                // Keys must match exactly in number and name, and values must match as strings.
                // For input {id, key}, a query of just "?id=100a" has count 1, not 2, and fails
                // here.
                if (queryString.Count != item_input.Count)
                {
                    WrongQuery(request.Url.OriginalString, item_input);
                }
                else
                {
                    foreach (string key in queryString)
                    {
                        if (!item_input.ContainsKey(key))
                        {
                            WrongQuery(request.Url.OriginalString, item_input);
                        }
                        else
                        {
                            if (item_input[key].ToString() != queryString[key])
                            {
                                WrongQueryValue(key, queryString[key], item_input[key].ToString());
                            }
                        }

                    }
                }

                Thread.Sleep(Delay);

                Response(context.Response);

            }
            else
            {
                WrongApi(request.Url.OriginalString, name);
            }
        }

        /// <summary>
        /// Uses the same call_count as HandleRequest to pick the per-call output. Call 2 returns
        /// outputlist[1].
        /// </summary>
        private void Response(HttpListenerResponse response)
        {
            Dictionary<string, object> item_output;

            if (outputlist.Count == 0)
            {
                item_output = output;
            }
            else
            {
                item_output = outputlist[call_count - 1];

            }


            // Serializes the dictionary's entries as JSON properties, for example {"key": "<random
            // key>"} for create_instance1.
            JObject OutputJson = JObject.FromObject(item_output);


            Console.WriteLine($"{OutputJson.ToString()}");

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(OutputJson.ToString());
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.StatusCode = 200;



            response.Close();

        }

        /// <summary>
        /// Entries are used in call order, one per call. If count exceeds the entries added, the
        /// call past the end throws and fails the run.
        /// </summary>
        public void AddOutIncrement(Dictionary<string, object> outputdata)
        {
            outputlist.Add(outputdata);
        }

        public void AddInputIncrement(Dictionary<string, object> inputdata)
        {
            inputlist.Add(inputdata);
        }

        private void WrongApi(string wrong, string api)
        {
            Console.WriteLine("API가 올바르지 않습니다 : " + wrong + ", " + api + "이어야 합니다");
            Environment.Exit(0);
        }

        private void WrongQuery(string wrong, Dictionary<string, object> inputdata)
        {
            // An empty collection from ParseQueryString renders as URL-encoded "k1=v1&k2=v2", so
            // the message shows the query that was expected.
            NameValueCollection GoodQuery = HttpUtility.ParseQueryString(string.Empty);

            foreach (var item in inputdata)
            {
                Console.WriteLine($"{item.Key} add {item.Value.ToString()}");
                GoodQuery.Add(item.Key, item.Value.ToString());
            }
            Console.WriteLine("Query String이 올바르지 않습니다 : " + wrong + ", " + GoodQuery.ToString() + "이어야 합니다");
            Environment.Exit(0);
        }
        private void WrongCallCount()
        {
            Console.WriteLine("Microservice 호출 횟수를 초과했습니다, 호출 횟수 : " + call_count + ", 최대 호출 횟수 : " + count);
            Environment.Exit(0);
        }

        private void WrongQueryValue(string key, string wrong, string good)
        {
            Console.WriteLine(key + "에 대한 쿼리 값이 일치하지 않습니다 : " + wrong + ", " + good + "이어야 합니다");
            Environment.Exit(0);
        }

    }
}
