/*
 * Runs a WPF process that hosts board windows and controls them through a local HTTP API. Main
 * starts only when it is given both a listen address and a parent process ID, and ties its own
 * lifetime to that process. It then sets up per-run logging and device-specific eraser setup, and
 * starts the listener and the WPF application. A background loop takes one request at a time, maps
 * /api/{func}/{id} to a handler, and each handler pushes window work onto the UI dispatcher.
 * BoardWindows and BoardInitConfig are keyed by the numeric board ID taken from the URL.
 */
using BoardService.Blackboard;
using BoardService.Desktop;
using Sytazo.Paint.Framework;
using Sytazo.Paint.Inks.HighPrecision.Erasing;
using Cvte.Mcu;
using dotnetCampus.Cli;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Walterlv.Logging;


namespace BoardService
{
    class Program
    {
        /// <summary>
        /// Each run writes into its own subfolder here. CleanOldLog depends on the subfolder name
        /// format set in Main.
        /// </summary>
        static string LogFileDirBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velsatec", "BoardSerivce", "Log");
        static HttpListener? _listener;
        /// <summary>
        /// Handlers that need an existing board. The request loop picks one by function name only
        /// when the URL ID names a window already in BoardWindows; otherwise the request gets 404.
        /// A handler returns false to ask the loop for a 404, and sets its own status code when it
        /// returns true.
        /// </summary>
        static readonly Dictionary<string, Func<HttpListenerRequest, HttpListenerResponse, IBoardWindow, Task<bool>>> _handlers = new Dictionary<string, Func<HttpListenerRequest, HttpListenerResponse, IBoardWindow, Task<bool>>>
        {
            // POST
            {"hideboard", HideBoardWindow},
            {"closeboard", CloseBoardWindow },
            {"switchmode", SwitchMode },
            {"clear", Clear},
            {"undo", Undo},
            {"redo", Redo},
            {"setconfig", SetConfig},
            {"clearslides", ClearSlides},
            {"gotoslide", GoToSlide},
            {"takeimage", TakeImage},
        };

        /// <summary>
        /// Windows created through showboard, keyed by board ID. CreateAndInitBoardWindow adds
        /// entries and CloseBoardWindow removes them.
        /// </summary>
        static readonly Dictionary<string, IBoardWindow> BoardWindows = new Dictionary<string, IBoardWindow>();

        /// <summary>
        /// Settings sent by setinitconfig, which may arrive before the board exists. They are
        /// applied only when CreateAndInitBoardWindow builds that board, so changing them never
        /// touches a window that is already open.
        /// </summary>
        static readonly Dictionary<string, ConfigObj> BoardInitConfig = new Dictionary<string, ConfigObj>();

        static ILogger _logger;

        /// <summary>
        /// WPF needs the main thread to be single-threaded apartment for the Application and the
        /// windows created below.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var startOptions = dotnetCampus.Cli.CommandLine.Parse(args).As<StartOptions>();
            // Without both an address and a parent PID, Main returns at once without logging or
            // listening.
            if (startOptions.Address != null && startOptions.PID is { } pid)
            {
                var process = Process.GetProcessById(pid);
                // The Exited handler is attached before HasExited is checked, so the process ends
                // whether the parent quits before or after this point. EnableRaisingEvents is
                // needed for Exited to fire at all.
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => Environment.Exit(0);
                if (process.HasExited)
                {
                    return;
                }
                // The folder name is the start time as yyyyMMdd_HHmmss, then a comma, then this
                // process ID. CleanOldLog parses the part before the comma.
                var currentLogDir = Path.Combine(LogFileDirBase, String.Format("{0:yyyyMMdd_HHmmss},{1}", DateTime.Now, Process.GetCurrentProcess().Id));
                Directory.CreateDirectory(currentLogDir);
                _logger = new Walterlv.Logging.Markdown.MarkdownLogger(new FileInfo(Path.Combine(currentLogDir, "Info.md")), new FileInfo(Path.Combine(currentLogDir, "Error.md")), "\n");
                CleanOldLog();

                // The branches compare the detected device's vendor and product IDs and register a
                // different eraser-size initializer for each. If no device is found or the IDs
                // match neither branch, no initializer is registered.
                if (McuHunter.FindMcu())
                {
                    if (McuHunter.DetectedMcu.Vid == 8183 && McuHunter.DetectedMcu.Pid == 0xF28)
                    {
                        // FlateFrogTouchFrame
                        PaintInitializationManager.RegisterPaintBoardInitializer(new HighPrecisionEraserSizeBoardInitializer());
                        _logger.Message("Detected FlatFrogTouchFrame Devices.");
                    }
                    else if (McuHunter.DetectedMcu.Vid == 8183 && McuHunter.DetectedMcu.Pid == 0xF33)
                    {
                        // Gen6ormore
                        PaintInitializationManager.RegisterPaintBoardInitializer(new Generation6OrCompatibleDeviceEraserSizeBoardInitializer());
                        _logger.Message("Detected Generation6OrCompatibleDevice Devices.");
                    }
                }

                StartListener(startOptions.Address);
                _logger.Message($"Listen at {startOptions.Address}");
                // HandleRequest only queues the background loop and returns, so the main thread
                // goes on to build the Application and block in app.Run.
                HandleRequest();
                Application app = new Application();
                app.MainWindow = new Window();
                // Logs exceptions that escape on the UI thread.
                app.DispatcherUnhandledException += (_, e) => _logger.Error(e.Exception);
                JsonConvert.SerializeObject(new { code = 123 });

                // These windows get a null ID and are never stored in BoardWindows, so no API
                // route reaches them.
                new BlackboardWindow(null);
                new DesktopWindow(null);

                // Blocks here running the dispatcher loop until the process exits.
                app.Run();
            }
        }

        /// <summary>
        /// Runs in the background so startup does not wait for it. A subfolder is deleted when the
        /// timestamp before its first comma parses and is at least seven days old. For example, one
        /// stamped eight days earlier is removed and one stamped six days earlier stays. Names that
        /// do not parse are left alone, and a failure on one folder is swallowed so the remaining
        /// folders are still checked.
        /// </summary>
        static void CleanOldLog()
        {
            Task.Run(() =>
            {
                var files = Directory.EnumerateDirectories(LogFileDirBase);
                var now = DateTime.Now;
                foreach (var file in files)
                {
                    try
                    {
                        var info = new DirectoryInfo(file);
                        if (DateTime.TryParseExact(info.Name.Split(',')[0], "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var time) && (
                            now - time >= TimeSpan.FromDays(7)
                        ))
                        {
                            info.Delete(true);
                        }
                    }
                    catch
                    {

                    }
                }
            });
        }

        static void StartListener(string address)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://" + address + "/");
            // A failed write to a client that has gone away does not throw into the handlers.
            _listener.IgnoreWriteExceptions = true;
            _listener.Start();
        }

        /// <summary>
        /// Requests are served one at a time, because the next context is not awaited until the
        /// current response is closed. The lowercased path is matched against /api/{func}/{id}.
        /// Since func is lazy, a trailing all-digit segment becomes the ID: /api/gotoslide/3 gives
        /// func gotoslide and ID 3, while /api/exit gives an empty ID. A segment that is not all
        /// digits stays inside func, so /api/clear/abc matches no handler.
        /// </summary>
        static void HandleRequest()
        {
            var regex = new Regex(@"^/api/(?<func>.+?)(/(?<id>[0-9]+))?$", RegexOptions.Compiled);
            Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await _listener.GetContextAsync();
                    var req = ctx.Request;
                    var res = ctx.Response;
                    var path = req.Url.AbsolutePath.ToLower();
                    Func<HttpListenerRequest, HttpListenerResponse, Task<bool>> handler = null;
                    var match = regex.Match(path);
                    if (match.Success)
                    {
                        var funcName = match.Groups["func"].Value;
                        var boardID = match.Groups["id"].Value;
                        var boardWindow = GetBoardWindow(boardID);
                        // exit needs no board. setinitconfig and showboard need an ID but no
                        // existing window, because they are used before the board is created.
                        if (funcName == "exit")
                        {
                            handler = Exit;
                        }
                        else if (funcName == "setinitconfig" && !string.IsNullOrEmpty(boardID))
                        {
                            handler = (request, response) => SetInitConfig(request, response, boardID);
                        }
                        else if (funcName == "showboard" && !String.IsNullOrEmpty(boardID))
                        {
                            handler = (request, response) => ShowBoardWindow(request, response, boardID);
                        }
                        else if (_handlers.TryGetValue(funcName, out var boardHandler) && boardWindow is { } wnd)
                        {
                            handler = (request, response) => boardHandler(request, response, wnd);
                        }
                    }

                    try
                    {
                        // A missing handler or a false result becomes 404. A handler that returns
                        // true has already set its own status.
                        if (handler is null || !await handler(req, res))
                        {
                            _logger.Error($"Error call: {path}");
                            ctx.Response.StatusCode = 404;
                        }
                    }
                    catch (Exception err)
                    {
                        // Any exception, including a body that is not valid JSON, is logged with
                        // the path and answered with 500, and the loop carries on.
                        _logger.Error(err, path);
                        ctx.Response.StatusCode = 500;
                    }
                    // Closing the response here sends it. Exit never gets this far, because it
                    // closes its own response and ends the process.
                    ctx.Response.Close();
                }
            }
            );
        }

        /// <summary>
        /// Returns null for an unknown or empty ID.
        /// </summary>
        static IBoardWindow? GetBoardWindow(string id)
        {
            if (BoardWindows.ContainsKey(id))
            {
                return BoardWindows[id];
            }
            return null;
        }

        /// <summary>
        /// Throws if the ID is already taken, so callers check GetBoardWindow first. The window is
        /// built on the UI thread at Send priority, and any stored init config is applied there. It
        /// is added to BoardWindows only after the dispatcher call finishes. type is expected to be
        /// blackboard or desktop, which ShowBoardWindow checks before calling.
        /// </summary>
        static async Task<IBoardWindow> CreateAndInitBoardWindow(string id, string type)
        {
            if (BoardWindows.ContainsKey(id))
            {
                throw new InvalidOperationException();
            }
            IBoardWindow? result = null;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                switch (type)
                {
                    case "blackboard":
                        result = new BlackboardWindow(id);
                        break;
                    case "desktop":
                        result = new DesktopWindow(id);
                        break;
                }

                if (BoardInitConfig.ContainsKey(id))
                {
                    result.SetConfig(BoardInitConfig[id]);
                }
            }, DispatcherPriority.Send);
            BoardWindows.Add(id, result);
            return result;
        }

        /// <summary>
        /// Closes the window on the UI thread, then drops its entry. This lets a later showboard
        /// with the same ID build a new window instead of hitting the duplicate-ID exception.
        /// </summary>
        static async Task CloseBoardWindow(IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.Close();
            }, DispatcherPriority.Send);
            BoardWindows.Remove(window.ID);
        }

        /// <summary>
        /// The first config for an ID is stored as given, and later ones overwrite only the fields
        /// they set. For example, {PenColor: red} followed by {PenThickness: 2} leaves both set,
        /// and a later {PenColor: blue} changes only the colour.
        /// </summary>
        static void SetBoardInitConfig(string boardID, ConfigObj config)
        {
            if (!BoardInitConfig.ContainsKey(boardID))
            {
                BoardInitConfig[boardID] = config;
            }
            else
            {
                var originConfig = BoardInitConfig[boardID];
                if (config.PenThickness is { } penThickness) originConfig.PenThickness = penThickness;
                if (config.PenColor is { } penColor) originConfig.PenColor = penColor;
                if (config.Background is { } background) originConfig.Background = background;
                if (config.BackgroundImage is { } backgroundImage) originConfig.BackgroundImage = backgroundImage;
                if (config.UseInkRecognization is { } useInkRecognization) originConfig.UseInkRecognization = useInkRecognization;
                if (config.TopMost is { } topMost) originConfig.TopMost = topMost;
            }
        }

        /// <summary>
        /// Sends its own 204 and closes the response before ending the process, because
        /// Environment.Exit never returns to the request loop.
        /// </summary>
        static async Task<bool> Exit(HttpListenerRequest request, HttpListenerResponse response)
        {
            response.StatusCode = 204;
            response.Close();
            Environment.Exit(0);
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Only POST is accepted; any other method returns false, so the loop answers 404. The
        /// reply echoes the parsed config as JSON with null fields left out, so the caller sees
        /// which fields were recognised.
        /// </summary>
        static async Task<bool> SetInitConfig(HttpListenerRequest request, HttpListenerResponse response, string boardID)
        {
            if (request.HttpMethod.ToLower() == "post")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    var configObj = JsonConvert.DeserializeObject<ConfigObj>(body);
                    SetBoardInitConfig(boardID, configObj);
                    response.StatusCode = 200;
                    await response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(configObj, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    })));
                    _logger.Message("SetInitConfig " + body);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Body of showboard. X, Y, Width and Height are device pixels, which UpdatePosition
        /// converts.
        /// </summary>
        public class ShowWindowParamJsonObj
        {
            public int? X { get; set; }
            public int? Y { get; set; }
            public int? Width { get; set; }
            public int? Height { get; set; }
            public string Type { get; set; }
            public bool? Windowed { get; set; }
        }

        /// <summary>
        /// Accepts any HTTP method. Creates the board on first use. If a board with this ID already
        /// exists with the other type, it answers 400. Positioning and showing run together on the
        /// UI thread, and the reply carries the window handle as a 64-bit number under code. Every
        /// path returns true, so failures here come back as 400 rather than 404.
        /// </summary>
        static async Task<bool> ShowBoardWindow(HttpListenerRequest request, HttpListenerResponse response, string boardID)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                var body = await reader.ReadToEndAsync();
                var jsonObj = JsonConvert.DeserializeObject<ShowWindowParamJsonObj>(body);
                var type = jsonObj.Type;
                if (type == "blackboard" || type == "desktop")
                {
                    var boardWindow = GetBoardWindow(boardID);
                    if (boardWindow == null)
                    {
                        boardWindow = await CreateAndInitBoardWindow(boardID, type);
                        _logger.Message($"Create Window {boardWindow.Handle} {boardID} {type}");
                    }
                    if (boardWindow.Type != type)
                    {
                        response.StatusCode = 400;
                        return true;
                    }

                    var handle = boardWindow.Handle;

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        boardWindow.UpdatePosition(jsonObj.X, jsonObj.Y, jsonObj.Width, jsonObj.Height, jsonObj.Windowed);
                        boardWindow.Show();
                        response.StatusCode = 200;
                    }, DispatcherPriority.Send);
                    await response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(new
                    {
                        code = handle.ToInt64()
                    })));
                    _logger.Message($"Show Window {handle} {boardID} {type}");
                    return true;
                }
                response.StatusCode = 400;
                return true;
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one uses the dispatcher's default priority rather than
        /// Send.
        /// </summary>
        static async Task<bool> HideBoardWindow(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.Hide();
            });
            response.StatusCode = 204;
            _logger.Message("Hide Window");
            return true;
        }

        static async Task<bool> CloseBoardWindow(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await CloseBoardWindow(window);
            response.StatusCode = 204;
            _logger.Message("Close Window");
            return true;
        }

        public class ModeJsonObj
        {
            public string Mode { get; set; }
        }

        /// <summary>
        /// POST only. A missing body, or a mode the window rejects, gives 400; a mode the window
        /// accepts gives 204. The mode string is passed through unchanged, and the window decides
        /// what it means.
        /// </summary>
        static async Task<bool> SwitchMode(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            if (request.HttpMethod.ToLower() == "post")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    var mode = JsonConvert.DeserializeObject<ModeJsonObj>(body)?.Mode;
                    var success = false;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        success = window.SwitchMode(mode);
                    }, DispatcherPriority.Send);

                    if (success)
                    {
                        response.StatusCode = 204;
                        return true;
                    }
                }
            }
            response.StatusCode = 400;
            return true;
        }

        static async Task<bool> Clear(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.ClearInks();
            }, DispatcherPriority.Send);
            response.StatusCode = 204;
            _logger.Message("Clear");
            return true;
        }

        static async Task<bool> Undo(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.Undo();
            }, DispatcherPriority.Send);
            response.StatusCode = 204;
            _logger.Message("Undo");
            return true;
        }

        static async Task<bool> Redo(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.Redo();
            }, DispatcherPriority.Send);
            response.StatusCode = 204;
            _logger.Message("Redo");
            return true;
        }

        /// <summary>
        /// Unlike SetInitConfig, this sends the settings straight to the live window and leaves
        /// BoardInitConfig unchanged. A window later recreated with this ID therefore gets only its
        /// init config. A non-POST request returns false, which the loop answers with 404.
        /// </summary>
        static async Task<bool> SetConfig(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            if (request.HttpMethod.ToLower() == "post")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    var configObj = JsonConvert.DeserializeObject<ConfigObj>(body);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        window.SetConfig(configObj);
                    }, DispatcherPriority.Send);
                    response.StatusCode = 200;
                    await response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(configObj, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    })));
                    _logger.Message("SetConfig " + body);
                    return true;
                }
            }
            return false;
        }

        static async Task<bool> ClearSlides(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                window.ClearSlides();
            }, DispatcherPriority.Send);
            response.StatusCode = 204;
            _logger.Message("ClearSlides");
            return true;
        }

        public class PageNumJsonObj
        {
            public int? PageNum { get; set; }
        }

        /// <summary>
        /// POST only. A body without a page number still gets 204 but leaves the slide unchanged.
        /// The number is passed on as it is, with no range check here.
        /// </summary>
        static async Task<bool> GoToSlide(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            if (request.HttpMethod.ToLower() == "post")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    var pageNum = JsonConvert.DeserializeObject<PageNumJsonObj>(body)?.PageNum;
                    if (pageNum is { } num)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            window.GoToSlide(num);
                        }, DispatcherPriority.Send);
                    }
                    response.StatusCode = 204;
                    _logger.Message("GoToSlide " + body);
                    return true;
                }
            }
            response.StatusCode = 400;
            return true;
        }

        public class ImageFolderPathJsonObj
        {
            public string ImageFolderPath { get; set; }
        }

        /// <summary>
        /// POST only; a missing folder path gives 400. The folder is created first, and
        /// CreateDirectory does nothing if it already exists. The window then writes its image into
        /// it on the UI thread.
        /// </summary>
        static async Task<bool> TakeImage(HttpListenerRequest request, HttpListenerResponse response, IBoardWindow window)
        {
            if (request.HttpMethod.ToLower() == "post")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    var body = await reader.ReadToEndAsync();
                    var imageFolderPath = JsonConvert.DeserializeObject<ImageFolderPathJsonObj>(body)?.ImageFolderPath;
                    if(imageFolderPath is not null)
                    {
                        Directory.CreateDirectory(imageFolderPath);

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            window.TakeImage(imageFolderPath);
                        }, DispatcherPriority.Send);
                        response.StatusCode = 204;
                        _logger.Message("TakeImage " + body);
                        return true;
                    }
                }
            }
            response.StatusCode = 400;
            return true;
        }
    }

    /// <summary>
    /// Command-line options parsed by dotnetCampus.Cli in Main. The service starts only when both
    /// are present.
    /// </summary>
    internal class StartOptions
    {
        [Option('a', "Address")]
        public string? Address { get; set; }

        [Option('p', "Pid")]
        public int? PID { get; set; }
    }
}
