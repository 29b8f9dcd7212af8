using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

// The licence this installation holds, as the licence server last granted
// it. Only the server grants one: an answer of its that has a level is kept,
// and nothing else makes a licence.
static class Licensing
{
  static string LicenseFile => Path.Combine(Engine.DataDirectory, "License.json");
  static string Server => ConfigurationManager.AppSettings["LicenseServer"];

  // The kept licence, or null.
  static JsonElement? Kept
  {
    get
    {
      try
      {
        using var myDocument = JsonDocument.Parse(File.ReadAllText(LicenseFile));
        return myDocument.RootElement.Clone();
      }
      catch (Exception) { return null; }
    }
  }

  internal static string Level =>
    Kept is JsonElement myLicense && myLicense.TryGetProperty("level", out var myLevel) ? myLevel.GetString() : "free";

  internal static string Describe() => Kept?.GetRawText() ?? "{\"level\":\"free\"}";

  internal static string Prices() => Ask("prices", new Dictionary<string, object>());

  internal static string Checkout(string aProduct, string aLanguage) =>
    Ask("checkout", new Dictionary<string, object> { ["product"] = aProduct, ["language"] = aLanguage });

  internal static string Activate(string aKey) => Ask("activate", new Dictionary<string, object> { ["key"] = aKey });

  internal static string StartTrial() => Ask("trial", new Dictionary<string, object>());

  internal static string Resend(string anEmail) => Ask("resend", new Dictionary<string, object> { ["email"] = anEmail });

  // The licence is forgotten once the server agrees.
  internal static string Deactivate()
  {
    var myAnswer = Ask("deactivate", new Dictionary<string, object> { ["license"] = Kept });
    using var myDocument = JsonDocument.Parse(myAnswer);
    if (!myDocument.RootElement.TryGetProperty("error", out _)) File.Delete(LicenseFile);
    return myAnswer;
  }

  // A licence last checked over a day ago is asked about again: the server
  // may have changed or withdrawn it. One that cannot be asked stays as it is.
  internal static bool RefreshIfDue()
  {
    if (!(Kept is JsonElement myLicense) || !myLicense.TryGetProperty("checked", out var myChecked)
      || DateTime.UtcNow - myChecked.GetDateTime() < TimeSpan.FromDays(1))
      return false;
    var myLevel = Level;
    try
    {
      if (!Keep(Send("refresh", new Dictionary<string, object> { ["license"] = myLicense })))
        File.Delete(LicenseFile);
    }
    catch (WebException) { return false; }
    return Level != myLevel;
  }

  // The server's answer, or the reason there is none.
  static string Ask(string anAction, Dictionary<string, object> someFields)
  {
    try
    {
      var myAnswer = Send(anAction, someFields);
      Keep(myAnswer);
      return myAnswer;
    }
    catch (Exception myException)
    {
      return JsonSerializer.Serialize(new { error = myException.Message });
    }
  }

  // A refusal is the server's answer too; an unreachable server throws.
  static string Send(string anAction, Dictionary<string, object> someFields)
  {
    someFields["machine"] = Environment.MachineName;
    using var myClient = new WebClient { Encoding = Encoding.UTF8 };
    myClient.Headers[HttpRequestHeader.ContentType] = "application/json";
    try { return myClient.UploadString(Server + anAction, JsonSerializer.Serialize(someFields)); }
    catch (WebException myException) when (myException.Response != null)
    {
      using var myReader = new StreamReader(myException.Response.GetResponseStream(), Encoding.UTF8);
      return myReader.ReadToEnd();
    }
  }

  // An answer that grants a licence is kept, with when it was checked.
  static bool Keep(string anAnswer)
  {
    using var myDocument = JsonDocument.Parse(anAnswer);
    if (myDocument.RootElement.ValueKind != JsonValueKind.Object
      || !myDocument.RootElement.TryGetProperty("level", out _))
      return false;
    var myLicense = JsonSerializer.Deserialize<Dictionary<string, object>>(anAnswer);
    myLicense["checked"] = DateTime.UtcNow;
    File.WriteAllText(LicenseFile, JsonSerializer.Serialize(myLicense));
    return true;
  }
}
