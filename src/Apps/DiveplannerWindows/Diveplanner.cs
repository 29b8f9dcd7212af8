using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Diveplanner for Windows — the front end hosted in Microsoft Edge's WebView2
// runtime. The content lives on virtual hosts, which keeps the Web APIs that
// want a secure context happy; everything else is the bridge.
static class Program
{
  internal const bool IsDebug =
#if DEBUG
    true;
#else
    false;
#endif

  static string debugLicenseLevel = null;
  internal static string LicenseLevel => debugLicenseLevel ?? Licensing.Level;

  internal static string StartupFile { get; private set; }
  internal static string StartupURL { get; private set; }
  // A documentation screenshot's choice of panel (or the world map).
  internal static string StartupAction { get; private set; }
  // A script that runs in every document, for unattended runs.
  internal static string AutomationScript { get; private set; }
  // A documentation screenshot's colour scheme — read before WebView2
  // starts, because the scheme is a property of its profile.
  internal static string Appearance { get; private set; }

  // A Diveplanner document or a diveplanner:// URL asked to open, while this
  // instance was already running.
  internal static event Action<string> ArgumentReceived;

  // Only one instance ever: every other launch hands its argument to the
  // first one.
  static readonly string kInstanceName = "Diveplanner-" + Environment.UserName;

  [DllImport("user32.dll")]
  static extern bool SetProcessDpiAwarenessContext(IntPtr aContext);

  [STAThread]
  static void Main(string[] someArguments)
  {
    string myLanguage = null;
    bool myAutomation = false;
    for (var myIndex = 0; myIndex < someArguments.Length; myIndex++)
    {
      var myArgument = someArguments[myIndex];
      var myNextArgument = (myIndex + 1 < someArguments.Length) ? someArguments[myIndex + 1] : null;
      // The build machinery and the developer driver know arguments this
      // native host does not read.
      switch (myArgument)
      {
        case "-DiveplannerLicenseLevel" or "-DiveplannerLicenseServer"
          or "-DiveplannerLicensePublicKey" or "-DiveplannerMachine":
          myIndex++;
          continue;
        case "-DiveplannerStartupAction": StartupAction = myNextArgument; myIndex++; continue;
        case "-DiveplannerLanguage": myLanguage = myNextArgument; myIndex++; continue;
        case "-DiveplannerAutomation": AutomationScript = Path.GetFullPath(myNextArgument); myIndex++; continue;
        case "-DiveplannerAppearance": Appearance = myNextArgument; myIndex++; continue;
        case "-DiveplannerDataDirectory":
          Engine.DataDirectoryOverride = Path.GetFullPath(myNextArgument);
          myAutomation = true;
          myIndex++;
          continue;
      }
      if (myArgument.StartsWith("diveplanner://", StringComparison.OrdinalIgnoreCase))
        StartupURL = myArgument;
      else if (File.Exists(myArgument))
        StartupFile = Path.GetFullPath(myArgument);
    }

    Mutex myInstanceMutex = null;
    if (!myAutomation)
    {
      myInstanceMutex = new Mutex(true, kInstanceName, out var myPrimaryInstance);
      if (!myPrimaryInstance)
      {
        SendToFirstInstance(StartupURL ?? StartupFile);
        return;
      }
      ListenToOtherInstances();
    }

    SetProcessDpiAwarenessContext(new IntPtr(-4));   // per-monitor v2, so small defaults are not soft
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try { Engine.Start(myLanguage); }
    catch (DllNotFoundException myException)
    {
      MessageBox.Show("The Diveplanner engine could not be loaded.\n\n" + myException.Message,
        "Diveplanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return;
    }
    Application.Run(new MainForm());
    GC.KeepAlive(myInstanceMutex);
  }

  static void SendToFirstInstance(string anArgument)
  {
    try
    {
      using var myPipe = new System.IO.Pipes.NamedPipeClientStream(".", kInstanceName, System.IO.Pipes.PipeDirection.Out);
      myPipe.Connect(3000);
      var myBytes = System.Text.Encoding.UTF8.GetBytes(anArgument ?? "");
      myPipe.Write(myBytes, 0, myBytes.Length);
    }
    catch (Exception) { }
  }

  static void ListenToOtherInstances()
  {
    var myThread = new System.Threading.Thread(() =>
    {
      while (true)
      {
        try
        {
          using var myPipe = new System.IO.Pipes.NamedPipeServerStream(kInstanceName, System.IO.Pipes.PipeDirection.In);
          myPipe.WaitForConnection();
          using var myReader = new StreamReader(myPipe, System.Text.Encoding.UTF8);
          var myArgument = myReader.ReadToEnd();
          Application.OpenForms[0]?.BeginInvoke(new Action(() => ArgumentReceived?.Invoke(myArgument)));
        }
        catch (Exception) { System.Threading.Thread.Sleep(500); }
      }
    })
    { IsBackground = true, Name = "Other launches" };
    myThread.Start();
  }
}

class MainForm : Form
{
  const string kAppHost = "app.diveplanner";
  const string kResourcesHost = "res.diveplanner";
  const string kDataHost = "data.diveplanner";
  const string kTemporaryHost = "tmp.diveplanner";

  // Created on demand, so an unattended run never touches
  // Windows.Devices.Bluetooth.
  DiveComputerBluetooth bluetooth;

  // In Develop mode the WebView2 content is served from the project directory,
  // so a change needs no copying and no rebuilding — only a restart.
  static string SourcesDirectory
  {
    get
    {
      var myDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..",
        "src", "Apps", "DiveplannerWindows"));
      return Directory.Exists(Path.Combine(myDirectory, "Web")) ? myDirectory : null;
    }
  }

  internal static string WebDirectory =>
    SourcesDirectory is string mySources ? Path.Combine(mySources, "Web")
    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");

  internal static string ResourcesDirectory =>
    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

  static string TemporaryDirectory => Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);

  internal DiveComputerBluetooth Bluetooth =>
    bluetooth ??= new DiveComputerBluetooth(this, aJSON => webView.CoreWebView2?.PostWebMessageAsJson(aJSON));

  readonly Microsoft.Web.WebView2.WinForms.WebView2 webView = new()
  {
    Dock = DockStyle.Fill,
    DefaultBackgroundColor = Color.FromArgb(0xF2, 0xF4, 0xF7)
  };

  internal MainForm()
  {
    Text = "Diveplanner";
    StartPosition = FormStartPosition.CenterScreen;
    MinimumSize = new Size(760, 560);
    BackColor = Color.FromArgb(0xF2, 0xF4, 0xF7);
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

    LoadWindowBounds();
    Controls.Add(webView);

    Load += async (aSender, anEvent) => await StartWebView();
    FormClosing += (aSender, anEvent) => SaveWindowBounds();
  }

  async System.Threading.Tasks.Task StartWebView()
  {
    try
    {
      // WebView2 keeps its profile in the data directory, beside the rest.
      var myEnvironment = await CoreWebView2Environment.CreateAsync(null,
        Path.Combine(Engine.DataDirectory, "WebView2"), null);
      await webView.EnsureCoreWebView2Async(myEnvironment);
    }
    catch (Exception myException)
    {
      // An offered download is kinder than a dead window.
      var myAnswer = MessageBox.Show(this,
        "Diveplanner needs the Microsoft Edge WebView2 Runtime.\n\n" + myException.Message +
        "\n\nDownload it now?", "Diveplanner", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
      if (myAnswer == DialogResult.Yes)
        new Bridge(this).OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
      Close();
      return;
    }

    var myCore = webView.CoreWebView2;

    // One virtual host per content root.
    myCore.SetVirtualHostNameToFolderMapping(kAppHost, WebDirectory, CoreWebView2HostResourceAccessKind.Allow);
    myCore.SetVirtualHostNameToFolderMapping(kResourcesHost, ResourcesDirectory, CoreWebView2HostResourceAccessKind.Allow);
    myCore.SetVirtualHostNameToFolderMapping(kDataHost, Engine.DataDirectory, CoreWebView2HostResourceAccessKind.Allow);
    myCore.SetVirtualHostNameToFolderMapping(kTemporaryHost, TemporaryDirectory, CoreWebView2HostResourceAccessKind.Allow);

    if (Program.Appearance != null)
      myCore.Profile.PreferredColorScheme = Program.Appearance == "dark"
        ? CoreWebView2PreferredColorScheme.Dark
        : CoreWebView2PreferredColorScheme.Light;

    myCore.Settings.AreDevToolsEnabled = false;
    myCore.Settings.AreDefaultContextMenusEnabled = false;
    myCore.Settings.IsStatusBarEnabled = false;
    myCore.Settings.IsZoomControlEnabled = true;
    myCore.Settings.AreBrowserAcceleratorKeysEnabled = false;

    myCore.AddHostObjectToScript("dp", new Bridge(this));

    myCore.NewWindowRequested += (aSender, anEvent) =>
    {
      anEvent.Handled = true;
      new Bridge(this).OpenExternal(anEvent.Uri);
    };

    myCore.NavigationStarting += (aSender, anEvent) =>
    {
      // The app is one page with its own screens; links leave it in the browser.
      if (!anEvent.Uri.StartsWith("https://" + kAppHost + "/") && !anEvent.Uri.StartsWith("about:"))
      {
        anEvent.Cancel = true;
        new Bridge(this).OpenExternal(anEvent.Uri);
      }
    };

    myCore.WebMessageReceived += WebMessageReceived;

    Engine.VideoProgressed += (myCorrectionID, myFraction) => BeginInvoke(new Action(() =>
      webView.CoreWebView2?.PostWebMessageAsJson(
        "{\"type\":\"videoProgress\",\"id\":" + myCorrectionID + ",\"fraction\":" + myFraction.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}")));
    Engine.VideoCorrected += (myCorrectionID, myError) => BeginInvoke(new Action(() =>
      webView.CoreWebView2?.PostWebMessageAsJson(
        "{\"type\":\"videoDone\",\"id\":" + myCorrectionID + ",\"error\":" + JsonSerializer.Serialize(myError) + "}")));
    Engine.NotificationReceived += (myMessage, myPayload) =>
    {
      var myJSON = "{\"type\":\"notification\",\"message\":" + JsonSerializer.Serialize(myMessage) + ",\"payload\":" + myPayload + "}";
      webView.CoreWebView2?.PostWebMessageAsJson(myJSON);
    };

    if (Program.AutomationScript != null)
      await myCore.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Program.AutomationScript));

    // A document or URL handed over by another launch.
    Program.ArgumentReceived += myArgument =>
    {
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate();
      webView.CoreWebView2?.PostWebMessageAsJson(
        "{\"type\":\"open\",\"argument\":" + JsonSerializer.Serialize(myArgument) + "}");
    };

    myCore.NavigationCompleted += (aSender, anEvent) => RefreshLicence();
    myCore.Navigate("https://" + kAppHost + "/index.html" +
      (Program.AutomationScript != null ? "?skipDisclaimer&skipLaunch" : ""));
  }

  async void WebMessageReceived(object aSender, CoreWebView2WebMessageReceivedEventArgs anEvent)
  {
    // An unhandled exception inside a UI event takes the whole application
    // with it — say what failed, in the log and in the automated run.
    try { await HandleWebMessage(anEvent.WebMessageAsJson); }
    catch (Exception myException)
    {
      Console.WriteLine($"Web message {anEvent.WebMessageAsJson}: {myException}");
      if (Program.AutomationScript != null)
        File.AppendAllText(Program.AutomationScript + ".log",
          $"{anEvent.WebMessageAsJson}: {myException}{Environment.NewLine}");
    }
  }

  async System.Threading.Tasks.Task HandleWebMessage(string aJSON)
  {
    using var myDocument = JsonDocument.Parse(aJSON);
    var myMessage = myDocument.RootElement;
    switch (myMessage.TryGetProperty("type", out var myType) ? myType.GetString() : "")
    {
      case "capture":
        // A view's picture for a screenshot.
        var myPath = myMessage.GetProperty("path").GetString();
        using (FileStream myStream = File.Create(myPath))
          await webView.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png, myStream);
        webView.CoreWebView2.PostWebMessageAsJson(
          "{\"type\":\"captured\",\"path\":" + JsonSerializer.Serialize(myPath) + "}");
        break;
      case "write":
        // An export goes straight to a file.
        File.WriteAllText(myMessage.GetProperty("path").GetString(), myMessage.GetProperty("text").GetString());
        break;
      case "exit":
        Close();
        break;
      case "resize":
        ClientSize = new Size(myMessage.GetProperty("width").GetInt32(), myMessage.GetProperty("height").GetInt32());
        break;
    }
  }

  void RefreshLicence()
  {
    System.Threading.Tasks.Task.Run(() =>
    {
      if (Licensing.RefreshIfDue())
        BeginInvoke(new Action(() => webView.CoreWebView2?.PostWebMessageAsJson("{\"type\":\"licenseChanged\"}")));
    });
  }

  // Files under a content root are served from its virtual host; anything
  // else is copied to the cache first.
  internal string FileUrl(string anAbsolutePath)
  {
    var myPath = Engine.LongPath(Path.GetFullPath(anAbsolutePath));

    string UrlUnder(string aPath, string aDirectory, string aHost)
    {
      var myRoot = Path.GetFullPath(aDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      if (!aPath.StartsWith(myRoot, StringComparison.OrdinalIgnoreCase)) return null;
      return "https://" + aHost + "/" + string.Join("/", aPath.Substring(myRoot.Length).Split(Path.DirectorySeparatorChar)
        .Select(Uri.EscapeDataString));
    }

    var myMapped = UrlUnder(myPath, Engine.DataDirectory, kDataHost)
      ?? UrlUnder(myPath, TemporaryDirectory, kTemporaryHost)
      ?? UrlUnder(myPath, ResourcesDirectory, kResourcesHost);
    if (myMapped != null) return myMapped;

    // Anywhere else — the network, say, or another volume: copy it into the
    // cache before the client will read it.
    var myCopy = Path.Combine(Engine.DataDirectory, "Caches", "view", Path.GetFileName(myPath));
    Directory.CreateDirectory(Path.GetDirectoryName(myCopy));
    File.Copy(myPath, myCopy, true);
    return UrlUnder(myCopy, Engine.DataDirectory, kDataHost);
  }

  static string BoundsFile => Path.Combine(Engine.DataDirectory, "window.json");

  void LoadWindowBounds()
  {
    ClientSize = new Size(1280, 820);
    try
    {
      using var myDocument = JsonDocument.Parse(File.ReadAllText(BoundsFile));
      var myRoot = myDocument.RootElement;
      var myBounds = new Rectangle(
        myRoot.GetProperty("x").GetInt32(), myRoot.GetProperty("y").GetInt32(),
        myRoot.GetProperty("width").GetInt32(), myRoot.GetProperty("height").GetInt32());
      if (Screen.FromRectangle(myBounds).WorkingArea.IntersectsWith(myBounds))
      {
        StartPosition = FormStartPosition.Manual;
        Bounds = myBounds;
      }
      if (myRoot.TryGetProperty("maximized", out var myMaximized) && myMaximized.GetBoolean())
        WindowState = FormWindowState.Maximized;
    }
    catch (Exception) { }
  }

  void SaveWindowBounds()
  {
    if (Program.AutomationScript != null) return;
    var myBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
    try
    {
      File.WriteAllText(BoundsFile, JsonSerializer.Serialize(new
      {
        x = myBounds.X, y = myBounds.Y, width = myBounds.Width, height = myBounds.Height,
        maximized = WindowState == FormWindowState.Maximized
      }));
    }
    catch (Exception) { }
  }
}
