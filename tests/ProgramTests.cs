/*
 * Tests Program's HTTP front and its log clean-up by reaching its private static fields and
 * methods through reflection, setting the fields Main would set before calling its methods. The
 * HTTP tests share one listener on a free loopback port, started on first use, and post JSON to
 * it. The clean-up test builds dated log folders in a fresh temp folder and checks which are left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Walterlv.Logging.Markdown;
using Xunit;

namespace BoardService.Tests
{
    /// <summary>
    /// Program's private members, reached as Main reaches them.
    /// </summary>
    static class ProgramMembers
    {
        /// <summary>
        /// Program is looked up by name in the assembly that holds ConfigObj.
        /// </summary>
        static readonly Type Program = typeof(ConfigObj).Assembly.GetType("BoardService.Program")!;

        public static FieldInfo Field(string name) => Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;

        public static void Call(string name, params object[] args) => Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

        public static string NewFolder()
        {
            // A GUID under the temp path gives each call its own empty folder.
            var path = Path.Combine(Path.GetTempPath(), "BoardServiceTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class HttpFrontTests
    {
        /// <summary>
        /// Lazy: the logger, listener and request loop start once, on the first request of either
        /// test, and every test then shares them.
        /// </summary>
        static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(() =>
        {
            var logDir = ProgramMembers.NewFolder();
            // The logger is set before the listener starts, so anything it writes goes to these
            // temp files.
            ProgramMembers.Field("_logger").SetValue(null, new MarkdownLogger(new FileInfo(Path.Combine(logDir, "Info.md")), new FileInfo(Path.Combine(logDir, "Error.md")), "\n"));
            // Binding port 0 lets the system pick a free port, which is read and released so
            // StartListener can bind it.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            var port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            ProgramMembers.Call("StartListener", $"127.0.0.1:{port}");
            ProgramMembers.Call("HandleRequest");
            return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        });

        static async Task<(HttpStatusCode, string)> Post(string path, string json)
        {
            var response = await Client.Value.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SetInitConfigAnswersThePostedConfigAndMergesItIntoTheStoredOne()
        {
            // The answer holds only the posted fields, named as ConfigObj's properties although
            // they were posted in camelCase.
            Assert.Equal((HttpStatusCode.OK, "{\"PenThickness\":2.5,\"Background\":\"#112233\"}"),
                await Post("api/setinitconfig/1", "{\"penThickness\":2.5,\"background\":\"#112233\"}"));
            Assert.Equal((HttpStatusCode.OK, "{\"PenColor\":\"#FF0000\",\"BackgroundImage\":\"file:///C:/board.png\"}"),
                await Post("api/setinitconfig/1", "{\"penColor\":\"#FF0000\",\"backgroundImage\":\"file:///C:/board.png\"}"));

            // The second post adds to config "1" rather than replacing it: fields from both posts
            // are kept, and fields neither post set stay null.
            var stored = ((Dictionary<string, ConfigObj>)ProgramMembers.Field("BoardInitConfig").GetValue(null)!)["1"];
            Assert.Equal(2.5, stored.PenThickness);
            Assert.Equal("#112233", stored.Background);
            Assert.Equal("#FF0000", stored.PenColor);
            Assert.Equal("file:///C:/board.png", stored.BackgroundImage);
            Assert.Null(stored.UseInkRecognization);
            Assert.Null(stored.TopMost);
        }

        [Fact]
        public async Task RequestsThatNoHandlerTakesAnswer404()
        {
            // The path that took a POST above answers 404 to a GET.
            Assert.Equal(HttpStatusCode.NotFound, (await Client.Value.GetAsync("api/setinitconfig/2")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Post("api/undo/3", "")).Item1);
            Assert.Equal(HttpStatusCode.NotFound, (await Post("api/showboard", "{\"type\":\"blackboard\"}")).Item1);
        }
    }

    public class LogCleanUpTests
    {
        [Fact]
        public async Task CleanOldLogDeletesLogsOfAWeekAgoAndKeepsNewOnes()
        {
            var logDirBase = ProgramMembers.NewFolder();
            // Folder names begin with a yyyyMMdd_HHmmss time; eight days back is past a week, now
            // is within it.
            var old = Path.Combine(logDirBase, string.Format("{0:yyyyMMdd_HHmmss},1", DateTime.Now.AddDays(-8)));
            var current = Path.Combine(logDirBase, string.Format("{0:yyyyMMdd_HHmmss},2", DateTime.Now));
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(current);
            ProgramMembers.Field("LogFileDirBase").SetValue(null, logDirBase);

            ProgramMembers.Call("CleanOldLog");

            // Polls up to 100 times, 100 ms apart (about 10 s), so the old folder may go after
            // CleanOldLog returns.
            for (var i = 0; i < 100 && Directory.Exists(old); i++)
            {
                await Task.Delay(100);
            }
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(current));
        }
    }
}
