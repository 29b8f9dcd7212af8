// Stand-in for Microsoft Edge's WebView2 (package Microsoft.Web.WebView2): its runtime is a
// browser that exists for Windows only. Only the members that MainForm calls. A document is a
// Jint engine that runs the document-created scripts with chrome.webview, window.open and
// location; the page's own scripts are not run, as there is no DOM, so the control paints its
// background and the page's title. Everything happens on the control's UI thread.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : Control
  {
    public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public Core.CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>
    /// The environment argument is ignored, and the core is created synchronously on first call and
    /// reused afterwards; the real control initializes a browser process asynchronously.
    /// </summary>
    public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment anEnvironment)
    {
      CoreWebView2 ??= new Core.CoreWebView2(this);
      return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs anEvent) => Draw(anEvent.Graphics);

    internal void Draw(Graphics aGraphics)
    {
      aGraphics.Clear(DefaultBackgroundColor);
      TextRenderer.DrawText(aGraphics, CoreWebView2?.DocumentTitle, Font, ClientRectangle, Color.Black,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }
}

namespace Microsoft.Web.WebView2.Core
{
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
  public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

  public class CoreWebView2Environment
  {
    /// <summary>
    /// All three arguments are ignored here, whereas the real method uses the browser folder, user
    /// data folder and options to set up the runtime.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string aBrowserFolder, string aUserDataFolder,
      object someOptions) => Task.FromResult(new CoreWebView2Environment());
  }

  public class CoreWebView2Profile
  {
    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
  }

  /// <summary>
  /// These settings are only stored and change nothing in this stub; the real ones turn the
  /// browser's dev tools, menus, status bar, zoom and keys on or off.
  /// </summary>
  public class CoreWebView2Settings
  {
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
  {
    public string WebMessageAsJson { get; internal set; }
  }

  public class CoreWebView2
  {
    // What a document holds of the browser.
    const string kWindow = @"
      var window = this;
      var messageListeners = [];
      var chrome = { webview: {
        hostObjects: { sync: {} },
        postMessage: function (aValue) { postToHost(JSON.stringify(aValue)); },
        addEventListener: function (aType, aListener) { if (aType == 'message') messageListeners.push(aListener); }
      } };
      var location = { href: documentUri, assign: function (aUri) { navigate(String(aUri)); } };
      window.open = function (aUri) { openWindow(String(aUri)); };
      function receiveMessage(aJSON) {
        var myEvent = { data: JSON.parse(aJSON) };
        messageListeners.forEach(function (aListener) { aListener(myEvent); });
      }";

    readonly WinForms.WebView2 control;
    readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
    readonly List<string> documentScripts = new List<string>();
    Engine document;

    internal CoreWebView2(WinForms.WebView2 aControl) { control = aControl; }

    internal string DocumentTitle { get; private set; }
    public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    /// <summary>
    /// The access kind is ignored here, while the real mapping enforces it for pages loaded from
    /// the host.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string aHost, string aFolder,
      CoreWebView2HostResourceAccessKind anAccess) => folders[aHost] = aFolder;

    public void AddHostObjectToScript(string aName, object anObject) => hostObjects[aName] = anObject;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string aScript)
    {
      documentScripts.Add(aScript);
      return Task.FromResult(documentScripts.Count.ToString());
    }

    public void Navigate(string aUri)
    {
      var myStarting = new CoreWebView2NavigationStartingEventArgs { Uri = aUri };
      NavigationStarting?.Invoke(this, myStarting);
      if (!myStarting.Cancel)
        control.BeginInvoke(new Action(() => StartDocument(aUri)));
    }

    void StartDocument(string aUri)
    {
      DocumentTitle = Title(aUri);
      control.Invalidate();
      document = new Engine()
        .SetValue("documentUri", aUri)
        .SetValue("postToHost", new Action<string>(aJSON => control.BeginInvoke(new Action(() =>
          WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = aJSON })))))
        .SetValue("openWindow", new Action<string>(aWindowUri =>
          NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = aWindowUri })))
        .SetValue("navigate", new Action<string>(Navigate))
        .Execute(kWindow);
      var myHostObjects = document.Evaluate("chrome.webview.hostObjects").AsObject();
      foreach (var myObject in hostObjects)
      {
        myHostObjects.Set(myObject.Key, JsValue.FromObject(document, myObject.Value));
        myHostObjects.Get("sync").AsObject().Set(myObject.Key, JsValue.FromObject(document, myObject.Value));
      }
      foreach (var myScript in documentScripts)
        Run(() => document.Execute(myScript));
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }

    // A script's exception is printed, as a browser's console would.
    static void Run(Action aScript)
    {
      try { aScript(); }
      catch (Exception myException) { Console.WriteLine("Script error: " + myException.Message); }
    }

    // The <title> of the page, found through the virtual hosts, else its address.
    string Title(string aUri)
    {
      try
      {
        var myUri = new Uri(aUri);
        var myPage = File.ReadAllText(Path.Combine(folders[myUri.Host], Uri.UnescapeDataString(myUri.AbsolutePath).TrimStart('/')));
        var myTitle = Regex.Match(myPage, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (myTitle.Success) return WebUtility.HtmlDecode(myTitle.Groups[1].Value);
      }
      catch (Exception) { }
      return aUri;
    }

    public void PostWebMessageAsJson(string aJSON) => control.BeginInvoke(new Action(() =>
    {
      var myDocument = document;
      if (myDocument != null) Run(() => myDocument.Invoke("receiveMessage", aJSON));
    }));

    /// <summary>
    /// Unlike the real capture of the rendered page, this saves only what Draw paints, the
    /// background colour and the title, at no less than 1×1 pixels.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat aFormat, Stream aStream)
    {
      using (var myBitmap = new Bitmap(Math.Max(control.Width, 1), Math.Max(control.Height, 1)))
      {
        using (var myGraphics = Graphics.FromImage(myBitmap)) control.Draw(myGraphics);
        myBitmap.Save(aStream, aFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
      }
      return Task.CompletedTask;
    }
  }
}
