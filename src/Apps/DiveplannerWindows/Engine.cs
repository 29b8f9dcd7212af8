/*
 * Wraps the native engine's exported C functions for the rest of the app. Strings go in as
 * null-terminated UTF-8 byte arrays, and text answers come back as native pointers that Answer
 * decodes and then passes to dp_free. Three static delegates turn the engine's callbacks into the
 * NotificationReceived, VideoProgressed and VideoCorrected events. Start creates the data
 * directory and hands it, the language and those delegates to dp_start. LongPath and ShortPath are
 * separate helpers over the Windows path functions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// The managed face of the native engine, DiveplannerEngine: the planner and
// the dive-computer drivers. Text crosses as UTF-8, and every answer is the
// engine's to free.
static class Engine
{
  const string kLibrary = "DiveplannerEngine";

  internal static string DataDirectoryOverride { get; set; }
  /// <summary>
  /// The override wins whenever it is non-null; otherwise the folder is Diveplanner under the
  /// user's local application data.
  /// </summary>
  internal static string DataDirectory => DataDirectoryOverride ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diveplanner");
  internal static string Language { get; private set; }

  // Notifications come on the thread that made the call; the news of a video
  // comes on the engine's own thread.
  internal static event Action<string, string> NotificationReceived;
  internal static event Action<int, double> VideoProgressed;
  internal static event Action<int, string> VideoCorrected;

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void NotificationCallback(IntPtr aMessage, IntPtr aPayload);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void ProgressCallback(int anID, double aFraction);
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void DoneCallback(int anID, IntPtr anError);

  // The engine keeps these for as long as it runs, so the collector must not
  // take them.
  static readonly NotificationCallback notificationCallback =
    (aMessage, aPayload) => NotificationReceived?.Invoke(Text(aMessage), Text(aPayload));
  static readonly ProgressCallback progressCallback = (anID, aFraction) => VideoProgressed?.Invoke(anID, aFraction);
  static readonly DoneCallback doneCallback = (anID, anError) => VideoCorrected?.Invoke(anID, Text(anError));

  [DllImport(kLibrary)]
  static extern void dp_start(byte[] aDataDirectory, byte[] aLanguage, NotificationCallback aNotification,
    ProgressCallback aProgress, DoneCallback aDone);
  [DllImport(kLibrary)] static extern IntPtr dp_library(byte[] anAPI, byte[] someParameters);
  [DllImport(kLibrary)] static extern IntPtr dp_interface(byte[] aTarget, byte[] anAPI, byte[] someParameters);
  [DllImport(kLibrary)] static extern IntPtr dp_localize(byte[] aKey);
  [DllImport(kLibrary)] static extern void dp_subscribe(byte[] aMessage);
  [DllImport(kLibrary)]
  static extern int dp_correct_video(byte[] anInput, byte[] anOutput, byte[] someSettings, byte[] aWatermark);
  [DllImport(kLibrary)] static extern void dp_cancel_video_correction(int anID);
  [DllImport(kLibrary)] static extern void dp_free(IntPtr aText);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern int GetLongPathNameW(string aPath, StringBuilder aBuffer, int aLength);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern int GetShortPathNameW(string aPath, StringBuilder aBuffer, int aLength);

  // A missing library shows here, as a DllNotFoundException.
  internal static void Start(string aLanguage)
  {
    // A null language falls back to the UI culture's two-letter code, so an English UI gives "en".
    Language = aLanguage ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    // The directory is created before dp_start, so the engine receives a path that already exists;
    // CreateDirectory does nothing if it is already there.
    Directory.CreateDirectory(DataDirectory);
    dp_start(UTF8(DataDirectory), UTF8(Language), notificationCallback, progressCallback, doneCallback);
  }

  internal static string Library(string anAPI, string someParameters) =>
    Answer(dp_library(UTF8(anAPI), UTF8(someParameters)));

  internal static string Interface(string aTarget, string anAPI, string someParameters) =>
    Answer(dp_interface(UTF8(aTarget), UTF8(anAPI), UTF8(someParameters)));

  internal static string L(string aKey) => Answer(dp_localize(UTF8(aKey)));

  internal static void Subscribe(string aMessage) => dp_subscribe(UTF8(aMessage));

  internal static int CorrectVideo(string anInput, string anOutput, string someSettings, string aWatermark) =>
    dp_correct_video(UTF8(anInput), UTF8(anOutput), UTF8(someSettings), UTF8(aWatermark));

  internal static void CancelVideoCorrection(int anID) => dp_cancel_video_correction(anID);

  internal static string LongPath(string aPath) => WindowsPath(GetLongPathNameW, aPath);
  internal static string ShortPath(string aPath) => WindowsPath(GetShortPathNameW, aPath);

  // The path as Windows names it, or as it was when Windows cannot.
  static string WindowsPath(Func<string, StringBuilder, int, int> aCall, string aPath)
  {
    var myBuffer = new StringBuilder(1024);
    var myLength = aCall(aPath, myBuffer, myBuffer.Capacity);
    // These functions return the copied length without the terminator on success, the needed size
    // with the terminator when the buffer is too small, and 0 on failure. A path needing 1500
    // characters returns 1501, which is not below the capacity of 1024, so the original path is
    // returned instead.
    return myLength > 0 && myLength < myBuffer.Capacity ? myBuffer.ToString() : aPath;
  }

  /// <summary>
  /// The appended "\0" gives the native side its terminator, so "ab" becomes the bytes 61 62 00.
  /// Null stays null and is marshalled as a null pointer.
  /// </summary>
  static byte[] UTF8(string aText) => aText == null ? null : Encoding.UTF8.GetBytes(aText + "\0");

  static string Text(IntPtr aText)
  {
    if (aText == IntPtr.Zero) return null;
    var myLength = 0;
    while (Marshal.ReadByte(aText, myLength) != 0) myLength++;
    var myBytes = new byte[myLength];
    Marshal.Copy(aText, myBytes, 0, myLength);
    return Encoding.UTF8.GetString(myBytes);
  }

  static string Answer(IntPtr anAnswer)
  {
    // The finally block calls dp_free even if decoding throws, and also when the pointer is
    // IntPtr.Zero and Text returned null.
    try { return Text(anAnswer); }
    finally { dp_free(anAnswer); }
  }
}
